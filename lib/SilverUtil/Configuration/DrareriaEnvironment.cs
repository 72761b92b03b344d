using System;
using System.Configuration;

namespace SilverUtil.Configuration
{
    /// <summary>
    /// Where the product's web back end is. The base URL comes from the setting
    /// "DrareriaApiBaseUrl" (environment variable DRARERIA_API_BASE_URL, else the appSettings key
    /// of the same name); without one it is this machine.
    /// </summary>
    public static class DrareriaEnvironment
    {
        public const string ApiBaseUrlSetting = "DrareriaApiBaseUrl";

        public const string DefaultApiBaseUrl = "http://localhost/";

        /// <summary>Folder of the installed modules, under the program root.</summary>
        public const string MODULES_DIR = "Modules";

        /// <summary>Folder of the client's downloads, under the system temp folder.</summary>
        public const string CLIENT_TEMP_DIR = "DrareriaClient";

        public static string ApiBaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("DRARERIA_API_BASE_URL");
                if (string.IsNullOrWhiteSpace(url))
                {
                    try
                    {
                        url = ConfigurationManager.AppSettings[ApiBaseUrlSetting];
                    }
                    catch (ConfigurationErrorsException)
                    {
                        url = null;
                    }
                }
                if (string.IsNullOrWhiteSpace(url))
                {
                    url = DefaultApiBaseUrl;
                }
                url = url.Trim();
                return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
            }
        }

        /// <summary>The base URL joined with a relative path (one slash between them).</summary>
        public static string Combine(string path)
        {
            string baseUrl = ApiBaseUrl;
            if (string.IsNullOrEmpty(path))
            {
                return baseUrl;
            }
            return baseUrl + path.TrimStart('/');
        }
    }
}
