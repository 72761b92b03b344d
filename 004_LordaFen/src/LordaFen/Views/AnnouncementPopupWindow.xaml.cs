/*
 * Modal announcement popup. The caller sets the owner and the text, then calls ShowDialog, which
 * blocks until a button closes the window and returns the chosen action. The result starts as
 * Dismiss, so a window closed by any route other than the detail button reports Dismiss.
 */
using System.Windows;
using System.Windows.Interop;

namespace LordaFen.Views
{
	/// <summary>
	/// 公告弹窗：显示标题与摘要，提供「查看详情」「知道了」操作。
	/// </summary>
	public partial class AnnouncementPopupWindow : System.Windows.Window
	{
		/// <summary>
		/// Makes CloseInternal a no-op after the first call, so Close is invoked at most once.
		/// </summary>
		private bool _closed;
		private PopupResult _result = PopupResult.Dismiss;

		 public AnnouncementPopupWindow() : base()
		{
			InitializeComponent();
		}

		 /// <summary>
		 /// The owner is set only for a non-zero handle and only when no owner is set yet, so an
		 /// existing owner is never replaced.
		 /// </summary>
		 public void AttachOwner(nint hostHandle)
		{
			if (hostHandle != System.IntPtr.Zero)
			{
				var helper = new System.Windows.Interop.WindowInteropHelper(this);
				if (helper.Owner == System.IntPtr.Zero)
					helper.Owner = hostHandle;
			}
		}

		 public void Initialize(string title, string summary)
		{
			TitleText.Text = title ?? string.Empty;
			SummaryText.Text = summary ?? string.Empty;
		}

		 /// <summary>
		 /// Hides Window.ShowDialog. The base call's nullable bool is discarded, and the choice
		 /// recorded by the button handlers is returned instead.
		 /// </summary>
		 public PopupResult ShowDialog()
		{
			base.ShowDialog();
			return _result;
		}

		 private void OnViewDetail(object sender, System.Windows.RoutedEventArgs e)
		{
			_result = PopupResult.ViewDetail;
			CloseInternal();
		}

		 private void OnDismiss(object sender, System.Windows.RoutedEventArgs e)
		{
			_result = PopupResult.Dismiss;
			CloseInternal();
		}

		 private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
		{
			_result = PopupResult.Dismiss;
			CloseInternal();
		}

		 private void CloseInternal()
		{
			if (_closed) return;
			_closed = true;
			Close();
		}
	}
}
