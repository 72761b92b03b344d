using System.Collections.Generic;

namespace DrareriaShared.UI.Models
{
    /// <summary>The order status codes and their display names.</summary>
    public static class OrderStatus
    {
        public const string Draft = "DRAFT";
        public const string Pending = "PENDING";
        public const string Submitted = "SUBMITTED";
        public const string Resubmitted = "RESUBMITTED";
        public const string Rejected = "REJECTED";
        public const string Confirmed = "CONFIRMED";
        public const string InProgress = "PRODUCING";
        public const string PackingStarted = "PACKING";
        public const string PackingCompleted = "PACKED";
        public const string Completed = "COMPLETED";
        public const string Cancelled = "CANCELLED";
        public const string PAID = "PAID";
        public const string SHIPPED = "SHIPPED";
        public const string COMPLETED = Completed;
        public const string CANCELLED = Cancelled;

        private static readonly Dictionary<string, string> Display = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { Draft, "草稿" },
            { Pending, "待设计" },
            { Submitted, "已提交" },
            { Resubmitted, "重新提交" },
            { Rejected, "已驳回" },
            { Confirmed, "已确认" },
            { InProgress, "制作中" },
            { PackingStarted, "打包中" },
            { PackingCompleted, "已打包" },
            { Completed, "已完成" },
            { Cancelled, "已取消" },
            { PAID, "已付款" },
            { SHIPPED, "已发货" },
            // The order list's stage tabs send these for the same names.
            { "Ph1", "待设计" },
            { "Done", "已完成" }
        };

        /// <summary>The display name of a status code; an unknown code is shown as it is.</summary>
        public static string ToDisplay(string status)
        {
            if (string.IsNullOrEmpty(status)) return string.Empty;
            return Display.TryGetValue(status, out var text) ? text : status;
        }

        /// <summary>The status code of a display name; an unknown name is passed on as it is.</summary>
        public static string FromDisplay(string display)
        {
            if (string.IsNullOrEmpty(display)) return null;
            foreach (var pair in Display)
            {
                if (pair.Value == display) return pair.Key;
            }
            return display;
        }
    }
}
