/*
 * Main window whose behaviour mostly lives in a PluginSetupViewModel set as its DataContext. The
 * handlers here forward refresh and skip requests to that view model's commands. Once the native
 * window handle exists, a message hook is attached that swallows one message code when its wParam
 * is 2.
 */
namespace Installer.Ui
{
	using System;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Input;
	using System.Windows.Interop;

	public sealed partial class MainWindow : Window
	{
		public MainWindow(bool setupMode = false)
		{
			this.InitializeComponent();
			this.DataContext = new PluginSetupViewModel(this, setupMode);
			// The hook needs the window handle, which exists only after SourceInitialized, so it
			// cannot be added in the constructor.
			this.SourceInitialized += new EventHandler(this.OnSourceInitialized);
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// Setting handled stops WPF's default processing of that message; every other message
			// passes through.
			if (msg == 0xa3 && wParam.ToInt32() == 2)
			{
				handled = true;
			}
			return IntPtr.Zero;
		}

		private async void OnRefreshClick(object sender, RoutedEventArgs e)
		{
			this.RefreshButton.Content = "-------...";
			this.RefreshButton.IsEnabled = false;
			// The button stays disabled for at least this half second before the refresh command
			// runs.
			await Task.Delay(500);
			((PluginSetupViewModel)this.DataContext).RefreshCommand.Execute(null);
			this.RefreshButton.Content = "---------";
			this.RefreshButton.IsEnabled = true;
		}

		private void OnCloseClick(object sender, RoutedEventArgs e)
		{
			// In setup mode, closing goes through the skip command instead of closing the window
			// directly.
			if (((PluginSetupViewModel)this.DataContext).IsSetupMode)
			{
				((PluginSetupViewModel)this.DataContext).SkipCommand.Execute(null);
				return;
			}
			this.Close();
		}

		private void OnShowLogClick(object sender, RoutedEventArgs e)
		{
			new LogViewerWindow
			{
				Owner = this
			}.ShowDialog();
		}

		private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			this.MainScroller.ScrollToVerticalOffset(this.MainScroller.VerticalOffset - (e.Delta / 3));
			e.Handled = true;
		}

		private void OnSourceInitialized(object sender, EventArgs e)
		{
			HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(new HwndSourceHook(this.WndProc));
		}
	}
}
