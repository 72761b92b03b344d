/*
 * Describes a request to open a web page window and the result it returns. When the caller sets
 * nothing, the window is 1000 by 700, offset 200 and 100, resizable, activated and centered on its
 * owner. State and TokenQueryKey default to table strings.
 */
namespace LordaFen.Bridge
{
    public sealed class WebPageOpenRequest
    {
        public string Url { get; set; }

        public string OwnerHwnd { get; set; }

        public int OffsetX { get; set; } = 200;

        public int OffsetY { get; set; } = 100;

        public int Width { get; set; } = 1000;

        public int Height { get; set; } = 700;

        public string Title { get; set; }

        public string State { get; set; } = StringTable.bgg(-533182659);

        public bool Topmost { get; set; }

        public bool Resizable { get; set; } = true;

        public bool ShowNavigationButtons { get; set; }

        public bool Activate { get; set; } = true;

        public bool AppendToken { get; set; }

        public string TokenQueryKey { get; set; } = StringTable.bgg(-533182680);

        /// <summary>
        /// Left null unless the caller sets a value.
        /// </summary>
        public int? TokenTtlSeconds { get; set; }

        public bool CenterOnOwner { get; set; } = true;
    }

    public sealed class WebPageOpenResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public string BrowserWindowId { get; set; }

        public WebPageOpenPath UsedPath { get; set; }
    }
}
