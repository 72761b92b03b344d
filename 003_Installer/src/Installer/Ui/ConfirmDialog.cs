/*
 * A confirmation window whose constructor fills its texts in one of two layouts, choosing by
 * withCount. The OK and No handlers record the answer and close the window, and the caller reads
 * IsConfirmed afterwards. Dragging with the left button held moves the window.
 */
namespace Installer.Ui
{
	using System.Windows;
	using System.Windows.Input;

	public sealed partial class ConfirmDialog : Window
	{
		/// <summary>
		/// Stays false unless OK was clicked, so closing the window any other way reads as
		/// declined.
		/// </summary>
		private bool confirmed;

		public ConfirmDialog(bool withCount, int count)
		{
			this.InitializeComponent();
			if (withCount)
			{
				this.MessageText.Text = string.Format("----- {0} ----", count);
				this.DetailText.Text = "---------------------------------------------";
				this.OkButton.Content = "-----";
				return;
			}
			this.MessageText.Text = "--------------";
			this.DetailText.Text = "--------------------------------------";
			this.OkButton.Content = "-----";
		}

		public bool IsConfirmed()
		{
			return this.confirmed;
		}

		private void SetConfirmed(bool value)
		{
			this.confirmed = value;
		}

		private void OnOkClick(object sender, RoutedEventArgs e)
		{
			this.SetConfirmed(true);
			this.Close();
		}

		private void OnNoClick(object sender, RoutedEventArgs e)
		{
			this.SetConfirmed(false);
			this.Close();
		}

		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}
	}
}
