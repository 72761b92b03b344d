using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace DrareriaShared.UI.Models
{
    public class StoreInfo
    {
        public string AvatarUrl { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsDefault { get; set; }
        public bool IsOwnedByMe { get; set; }
        public DateTime JoinedAt { get; set; }
        public decimal MonthPaid { get; set; }
        public decimal MonthRevenue { get; set; }
        public int OrderCount { get; set; }
        public string PlanName { get; set; }
        public string Role { get; set; }
        public int StaffCount { get; set; }
        public string StoreCode { get; set; }
        public string StoreId { get; set; }
        public string StoreName { get; set; }
        public bool IsSelected { get; set; }
        public string RelationType { get; set; }
    

        /// <summary>Reads a store as the stores endpoint returns it; null gives null.</summary>
        public static StoreInfo FromJson(JToken token)
        {
            // Anything but a JSON object, a JSON null included, gives null.
            if (token == null || token.Type != JTokenType.Object) return null;
            // IsCurrent and IsSelected are not read from the token and stay false.
            return new StoreInfo
            {
                StoreId = (string)token["storeId"],
                StoreName = (string)token["storeName"],
                StoreCode = (string)token["storeCode"],
                Role = (string)token["member"]?["name"],
                StaffCount = (int?)token["staffCount"] ?? 0,
                OrderCount = (int?)token["orderCount"] ?? 0,
                JoinedAt = (DateTime?)token["joinedAt"] ?? default(DateTime),
                MonthRevenue = ((long?)token["monthRevenue"] ?? 0L) / 100m,
                MonthPaid = ((long?)token["monthPaid"] ?? 0L) / 100m,
                IsOwnedByMe = (bool?)token["isOwnedByMe"] ?? false,
                IsDefault = (bool?)token["isDefault"] ?? false,
                PlanName = (string)token["planName"],
                AvatarUrl = (string)token["avatarUrl"],
                RelationType = (string)token["relationType"]
            };
        }

        public string Id => StoreId;
}
}
