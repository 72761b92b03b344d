/*
 * Progress window driven by a caller. SetSteps builds the step list and sizes the window, and
 * SetCurrentStep and SetProgress advance it. ShowSuccess or ShowError end the run by setting
 * finished, after which step and progress updates are ignored. The caller can take a token from
 * CreateCancellationToken and poll IsCancelRequested. Before finishing, the action button or any
 * close attempt cancels that token and turns the run into an error display instead of closing.
 */
namespace Installer.Ui
{
	using System;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;

	public sealed partial class ProgressWindow : Window
	{
		/// <summary>
		/// Bound as the StepList items source, so adding or clearing items updates the list on
		/// screen.
		/// </summary>
		private readonly ObservableCollection<StepItem> steps = new ObservableCollection<StepItem>();
		private CancellationTokenSource cancellationSource;
		/// <summary>
		/// Set by ShowSuccess or ShowError; once true, the window may close and step and progress
		/// updates are ignored.
		/// </summary>
		private bool finished;
		private DateTime stepStartedAt;
		private bool cancelRequested;
		private bool busy;
		/// <summary>
		/// -1 means no step yet; the bounds checks below guard every index into steps.
		/// </summary>
		private int currentStep = -1;

		public ProgressWindow(bool hideAction = false)
		{
			this.InitializeComponent();
			this.StepList.ItemsSource = this.steps;
			this.DataContext = this;
			if (hideAction)
			{
				this.ActionButton.Visibility = Visibility.Hidden;
				return;
			}
			this.ActionButton.Content = new TextBlock
			{
				Text = "------",
				FontSize = 13,
				Foreground = Brushes.White
			};
		}

		public bool IsCancelRequested()
		{
			return this.cancelRequested;
		}

		private void SetCancelRequested(bool value)
		{
			this.cancelRequested = value;
		}

		public bool IsBusy()
		{
			return this.busy;
		}

		private void SetBusy(bool value)
		{
			this.busy = value;
		}

		public async Task WaitMinimumDelayAsync()
		{
			// Waits 300 ms minus the time since the last SetCurrentStep, e.g. 120 ms elapsed gives
			// a 180 ms delay. Before any step is set, stepStartedAt is its default value, so no
			// delay occurs.
			double remaining = 300d - (DateTime.UtcNow - this.stepStartedAt).TotalMilliseconds;
			if (remaining > 0d)
			{
				await Task.Delay((int)remaining);
			}
		}

		public void SetSteps(string[] labels)
		{
			this.steps.Clear();
			foreach (string label in labels)
			{
				this.steps.Add(new StepItem
				{
					Label = label
				});
			}
			// Height grows by 26 per step on a base of 160, e.g. 5 steps give 290.
			this.Height = 160 + labels.Length * 26;
		}

		public void SetCurrentStep(int index)
		{
			if (this.finished)
			{
				return;
			}
			this.currentStep = index;
			this.stepStartedAt = DateTime.UtcNow;
			for (int i = 0; i < this.steps.Count; i++)
			{
				// Steps before index become done and the one at index becomes active. An index of
				// -1 leaves all of them inactive and not done.
				this.steps[i].IsActive = (i == index);
				this.steps[i].IsDone = (i < index);
			}
			if (index >= 0 && index < this.steps.Count)
			{
				this.StepLabel.Text = string.Format("---- {0}/{1} -- {2}", index + 1, this.steps.Count, this.steps[index].Label);
				this.DetailLabel.Text = string.Empty;
			}
		}

		public void SetProgress(int percent)
		{
			if (this.finished)
			{
				return;
			}
			// The bar width is the given percentage of the window width less 40, e.g. a width of
			// 640 at 50 percent gives 300.
			this.ProgressBar.Width = (base.ActualWidth - 40d) * percent / 100d;
			this.DetailLabel.Text = string.Format("{0}%", percent);
			if (this.currentStep >= 0 && this.currentStep < this.steps.Count)
			{
				this.steps[this.currentStep].Extra = string.Format("{0}%", percent);
			}
		}

		public CancellationToken CreateCancellationToken()
		{
			// Each call replaces the source, so the window only cancels the most recently issued
			// token.
			this.cancellationSource = new CancellationTokenSource();
			return this.cancellationSource.Token;
		}

		public void ShowSuccess(string warning)
		{
			this.finished = true;
			this.SetBusy(true);
			this.ProgressBar.Width = base.ActualWidth - 40d;
			this.ProgressBar.Background = new SolidColorBrush(Color.FromRgb(76, 175, 80));
			this.StatusTitle.Text = (string.IsNullOrEmpty(warning) ? "--------- ----------!" : "------------ --------------");
			this.ResultText.Text = (string.IsNullOrEmpty(warning) ? "------ ---- ---------" : warning);
			this.ResultText.Foreground = (string.IsNullOrEmpty(warning) ? new SolidColorBrush(Color.FromRgb(76, 175, 80)) : new SolidColorBrush(Color.FromRgb(245, 127, 23)));
			foreach (StepItem step in this.steps)
			{
				step.IsDone = true;
				step.IsActive = false;
				step.Extra = string.Empty;
			}
			this.ActionButton.Content = new TextBlock
			{
				Text = "------",
				FontSize = 13,
				Foreground = Brushes.White
			};
			this.SetBusy(true);
			this.CloseButton.Visibility = Visibility.Visible;
		}

		public void ShowError(string message)
		{
			this.finished = true;
			this.ProgressBar.Background = new SolidColorBrush(Color.FromRgb(239, 83, 80));
			this.StatusTitle.Text = "------ ---------";
			this.ResultText.Text = message;
			this.ResultText.Foreground = new SolidColorBrush(Color.FromRgb(239, 83, 80));
			if (this.currentStep >= 0 && this.currentStep < this.steps.Count)
			{
				this.steps[this.currentStep].IsActive = false;
				this.steps[this.currentStep].Extra = message;
			}
			this.ActionButton.Content = new TextBlock
			{
				Text = "------",
				FontSize = 13,
				Foreground = Brushes.White
			};
			this.SetBusy(false);
			this.CloseButton.Visibility = Visibility.Visible;
		}

		private void OnActionClick(object sender, RoutedEventArgs e)
		{
			if (!this.finished)
			{
				this.SetCancelRequested(true);
				if (this.cancellationSource != null)
				{
					this.cancellationSource.Cancel();
				}
				// Close runs OnClosing, which cancels the close while the run is unfinished and
				// shows the error display instead.
				this.Close();
				return;
			}
			this.Close();
		}

		private void OnCloseClick(object sender, RoutedEventArgs e)
		{
			// Before the run finishes, this button does nothing.
			if (this.finished)
			{
				this.Close();
			}
		}

		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			if (!this.finished)
			{
				// Refusing the close keeps the window open to report the interrupted run;
				// ShowError sets finished, so a later close succeeds.
				e.Cancel = true;
				this.SetCancelRequested(true);
				if (this.cancellationSource != null)
				{
					this.cancellationSource.Cancel();
				}
				this.ShowError("---- ---- --------");
			}
		}
	}
}
