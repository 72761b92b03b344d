/*
 * Holds one Messenger, separate from any other instance, that is created on the first read of
 * Current and reused afterwards.
 */
using GalaSoft.MvvmLight.Messaging;

namespace LordaFen.Common {
    /// <summary>工具箱 ViewModel 间消息通信专用 Messenger。</summary>
    public static class ToolboxMessenger {
        private static Messenger _mn;

        /// <summary>工具箱专用 Messenger，首次访问时创建。</summary>
        public static Messenger Current {
            get { return _mn ?? (_mn = new Messenger()); }
        }
    }
}
