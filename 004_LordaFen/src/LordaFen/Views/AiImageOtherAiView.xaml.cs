using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace LordaFen.Views
{
	public partial class AiImageOtherAiView : UserControl
	{
		 public AiImageOtherAiView()
		{
			InitializeComponent();
		}

		 /// <summary>
		 /// Opens the linked tutorial page through the system's default handler.
		 /// </summary>
		 private void OnFluxLinkClick(object sender, RoutedEventArgs e)
		{
			try
			{
				Process.Start("https://www.cnblogs.com/yuanhao-blogs/p/flux20b-dev-tutorials");
			}
			catch
			{
				// The plain call throws where shell execution is off by default, so it is retried
				// with UseShellExecute set to true.
				Process.Start(new ProcessStartInfo { FileName = "https://www.cnblogs.com/yuanhao-blogs/p/flux20b-dev-tutorials", UseShellExecute = true });
			}
		}
	}
}
