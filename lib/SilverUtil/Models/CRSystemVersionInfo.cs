using System;
using System.Configuration;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace SilverUtil.Models
{
	/// <summary>
	/// The server's version info for the suite: where the main program's installer and the CorelDRAW plug-in
	/// package are downloaded, and the latest plug-in version.
	/// </summary>
	public class CRSystemVersionInfo
	{
		/// <summary>
		/// The version endpoint: appSettings "CRSystemVersionInfoUrl", else this machine.
		/// </summary>
		public static string VersionInfoUrl { get; set; } = ConfigurationManager.AppSettings["CRSystemVersionInfoUrl"] ?? "http://127.0.0.1:5080/api/version/crsystem";

		public string download_brareria_path { get; set; }

		public VersionInfoV2 v2 { get; set; }

		public class VersionInfoV2
		{
			public string download_brareria_path { get; set; }

			public string cpg_download_url { get; set; }

			public string latest_cpg_version { get; set; }
		}

		/// <summary>
		/// Reads the version info from the server; null when it can't be reached or gives no JSON object.
		/// </summary>
		public static CRSystemVersionInfo GetCRSystemVersionInfo()
		{
			try
			{
				using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
				{
					return JsonConvert.DeserializeObject<CRSystemVersionInfo>(client.DownloadString(VersionInfoUrl));
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
