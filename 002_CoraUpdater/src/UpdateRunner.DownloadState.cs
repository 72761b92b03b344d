using System;

internal sealed partial class UpdateRunner
{
	private sealed partial class DownloadState
	{
		/// <summary>
		/// ProcbarWin.OnComplitedDownload: the installer is downloaded whole.
		/// </summary>
		public void OnDownloadCompleted(object sender, EventArgs e)
		{
			completed = true;
		}
	}
}
