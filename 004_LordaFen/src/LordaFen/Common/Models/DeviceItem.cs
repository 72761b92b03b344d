/*
 * Display model for one device. The plain settable properties hold device data. The read-only
 * properties derive the label text, the status colour and the revoke permission from that data.
 * The status colours are resolved once through bgg, parsed, and frozen into static brushes that
 * every instance shares. Every label string also comes from bgg.
 */
namespace LordaFen.Common.Models {
    using System;
    using System.Windows.Media;
    using static StringTable;

    public sealed class DeviceItem {
        private static readonly Brush OnlineBrush = Freeze(bgg(-533173184));
        /// <summary>
        /// Offline and unknown states read the same bgg entry, so both show the same colour.
        /// </summary>
        private static readonly Brush OfflineBrush = Freeze(bgg(-533173198));
        private static readonly Brush UnknownBrush = Freeze(bgg(-533173198));
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string Os { get; set; }
        public string AppVersion { get; set; }
        public string LastActiveAt { get; set; }
        /// <summary>最近 IP（后端未提供时为 null）</summary>
        public string Ip { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsTrusted { get; set; }
        /// <summary>是否在线：<c>true</c>在线、<c>false</c>离线、<c>null</c>后端未返回</summary>
        public Nullable<bool> IsOnline { get; set; }
        /// <summary>客户端类型</summary>
        public string ClientType { get; set; }
        /// <summary>在线状态文字。</summary>
        public string OnlineStatusText {
            get {
                // A null IsOnline gets its own text and brush. It is never treated as offline.
                if (!IsOnline.HasValue) return bgg(-533173226);
                return IsOnline.Value ? bgg(-533173207) : bgg(-533173188);
            }
        }
        /// <summary>在线状态文字色。</summary>
        public Brush OnlineStatusBrush {
            get {
                if (!IsOnline.HasValue) return UnknownBrush;
                return IsOnline.Value ? OnlineBrush : OfflineBrush;
            }
        }
        /// <summary>当前设备不可撤销。</summary>
        public bool CanRevoke {
            // The current device can never be revoked. Every other device can, whatever IsTrusted
            // says.
            get { return !IsCurrent; }
        }
        public string LastActiveLabel {
            get { return string.IsNullOrWhiteSpace(LastActiveAt) ? bgg(-533173245) : LastActiveAt; }
        }
        public string DeviceDesc {
            get {
                // With a blank Os the result is just DeviceName, which may be null. Otherwise the
                // two are joined by a bgg separator.
                return string.IsNullOrWhiteSpace(Os)
                    ? DeviceName
                    : DeviceName + bgg(-533173238) + Os;
            }
        }
        /// <summary>客户端类型对应的标签。</summary>
        public string ClientTypeLabel {
            get {
                // Null becomes empty and the value is lower-cased, so matching ignores case. Any
                // unmatched type falls back to the same text used for an unknown online state.
                string ct = (ClientType ?? string.Empty).ToLowerInvariant();
                if (ct == bgg(-533173008)) return bgg(-533173056);
                if (ct == bgg(-533172994)) return bgg(-533173043);
                if (ct == bgg(-533173016)) return bgg(-533173062);
                if (ct == bgg(-533173034)) return bgg(-533173088);
                return bgg(-533173226);
            }
        }
        /// <summary>构造并冻结 Brush。</summary>
        private static Brush Freeze(string hex) {
            // ConvertFromString throws on an unparsable colour string, and that would fail the
            // static initializer on the type's first use. Freezing makes the brush immutable so it
            // can be shared.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
    }
}
