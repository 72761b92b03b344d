using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SilverUtil.UI.Models;

namespace SilverUtil.UI.Views
{
	/// <summary>
	/// A small window that downloads DownloadInfo.Url into DownloadInfo.FileStream with a progress bar. The
	/// stream is closed when the download ends, fails or the window is closed; OnComplitedDownload is raised
	/// and the window closes only when the whole file is written.
	/// </summary>
	public class ProcbarWin : Window
	{
		private readonly DownloadInfo downloadInfo;
		private readonly ProgressBar progressBar;
		private readonly TextBlock statusText;
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		private bool started;

		public ProcbarWin(DownloadInfo downloadInfo)
		{
			this.downloadInfo = downloadInfo;
			this.Title = "Download";
			this.Width = 420;
			this.SizeToContent = SizeToContent.Height;
			this.ResizeMode = ResizeMode.NoResize;
			this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			this.statusText = new TextBlock { Text = downloadInfo.Url, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
			this.progressBar = new ProgressBar { Height = 16, Minimum = 0, Maximum = 100 };
			StackPanel panel = new StackPanel { Margin = new Thickness(16) };
			panel.Children.Add(this.statusText);
			panel.Children.Add(this.progressBar);
			this.Content = panel;
			this.ContentRendered += (sender, e) =>
			{
				if (this.StartDownloadWhenContentRendered)
				{
					this.StartDownload();
				}
			};
			this.Closed += (sender, e) =>
			{
				this.cancellation.Cancel();
				this.downloadInfo.FileStream?.Dispose();
			};
		}

		public event EventHandler OnComplitedDownload;

		/// <summary>
		/// When true, the download starts as soon as the window is drawn (for ShowDialog).
		/// </summary>
		public bool StartDownloadWhenContentRendered { get; set; }

		/// <summary>
		/// Shows the window and starts the download.
		/// </summary>
		public void ShowAndDownload()
		{
			this.Show();
			this.StartDownload();
		}

		private async void StartDownload()
		{
			if (this.started)
			{
				return;
			}
			this.started = true;
			try
			{
				await this.DownloadAsync(this.cancellation.Token);
			}
			catch (Exception ex)
			{
				this.downloadInfo.FileStream?.Dispose();
				if (!this.cancellation.IsCancellationRequested)
				{
					this.statusText.Text = "Download failed: " + ex.Message;
				}
				return;
			}
			this.OnComplitedDownload?.Invoke(this, EventArgs.Empty);
			this.Close();
		}

		private async Task DownloadAsync(CancellationToken token)
		{
			using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
			using (HttpResponseMessage response = await client.GetAsync(this.downloadInfo.Url, HttpCompletionOption.ResponseHeadersRead, token))
			{
				response.EnsureSuccessStatusCode();
				long total = response.Content.Headers.ContentLength ?? -1;
				this.progressBar.IsIndeterminate = total <= 0;
				using (Stream source = await response.Content.ReadAsStreamAsync())
				using (FileStream target = this.downloadInfo.FileStream)
				{
					byte[] buffer = new byte[81920];
					long written = 0;
					int read;
					while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
					{
						await target.WriteAsync(buffer, 0, read, token);
						written += read;
						if (total > 0)
						{
							this.progressBar.Value = written * 100 / total;
						}
					}
				}
			}
		}
	}
}
