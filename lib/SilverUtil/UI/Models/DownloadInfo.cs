using System.IO;

namespace SilverUtil.UI.Models
{
	/// <summary>
	/// What ProcbarWin downloads, and the open stream it writes to (closed by ProcbarWin when it ends).
	/// </summary>
	public class DownloadInfo
	{
		public string Url { get; set; }

		public FileStream FileStream { get; set; }
	}
}
