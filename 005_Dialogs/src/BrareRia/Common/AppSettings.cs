namespace BrareRia.Common
{
    /// <summary>
    /// The client's identity for this run, as the login calls send it: the device id (kept as the
    /// product name), the machine name (product code), the OS (install path), the app version and the
    /// persist-login flag.
    /// </summary>
    internal static class AppSettings
    {
        private static string productName;
        private static string productCode;
        private static string installPath;
        private static bool enabled;

        public static string AppVersion { get; set; }

        public static string GetProductName()
        {
            return productName;
        }

        public static void SetProductName(string value)
        {
            productName = value;
        }

        public static string GetProductCode()
        {
            return productCode;
        }

        public static void SetProductCode(string value)
        {
            productCode = value;
        }

        public static string GetInstallPath()
        {
            return installPath;
        }

        public static void SetInstallPath(string value)
        {
            installPath = value;
        }

        public static bool GetEnabled()
        {
            return enabled;
        }

        public static void SetEnabled(bool value)
        {
            enabled = value;
        }

        public static string TrimOrEmpty(string value)
        {
            return value == null ? string.Empty : value.Trim();
        }
    }
}
