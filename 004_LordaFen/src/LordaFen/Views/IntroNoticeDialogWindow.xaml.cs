/*
 * A notice dialog driven by a NoticeViewModel that the caller creates through Initialize. Until
 * Initialize runs, the input handlers check for a missing view model and do nothing. Closing is
 * routed through the view model: Escape and the close button run DismissCommand only when
 * acceptance is not required. The view model's Closed notification then calls CloseDialog, which
 * unsubscribes and closes the window once. Afterwards, IsAcceptanceConfirmed reports the view
 * model's Confirmed flag, or false if the dialog was never initialized.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using LordaFen.Common;

namespace LordaFen.Views
{
    /// <summary>
    /// 定制话术提示对话框
    /// </summary>
    public partial class IntroNoticeDialogWindow
    {
        private bool _closed;
        private NoticeViewModel _viewModel;

        public IntroNoticeDialogWindow()
        {
            InitializeComponent();
            ContentRendered += OnContentRendered;
        }

        internal bool IsAcceptanceConfirmed() => _viewModel?.Confirmed ?? false;

        internal void Initialize(AiFeatureKind featureKind, bool hasChecked)
        {
            _viewModel = new NoticeViewModel();
            // The handler is attached before Configure runs, so a close raised during
            // configuration would already reach the dialog.
            _viewModel.AddClosed(OnViewModelClosed);
            DataContext = _viewModel;
            _viewModel.Configure(featureKind, hasChecked);
        }

        private void OnViewModelClosed(object sender, EventArgs e)
        {
            CloseDialog();
        }

        internal void SetOwnerHandle(IntPtr owner)
        {
            // A zero handle is ignored, and an owner that is already set is never replaced.
            if (owner == IntPtr.Zero)
                return;

            var interop = new WindowInteropHelper(this);
            if (interop.Owner == IntPtr.Zero)
                interop.Owner = owner;
        }

        private void OnContentRendered(object sender, EventArgs e)
        {
            // Focus is taken once the content is drawn, so key presses such as Escape reach the
            // preview handler.
            Focus();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _viewModel != null && !_viewModel.RequireAcceptance)
            {
                _viewModel.DismissCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void MouseLeftButtonDown_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws when the left button is no longer down, and that exception is
                // swallowed.
                try { DragMove(); } catch { }
            }
        }

        private void Checkbox1TextArea_Click(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.Checkbox1Checked = !_viewModel.Checkbox1Checked;
            }
        }

        private void Checkbox2TextArea_Click(object sender, MouseButtonEventArgs e)
        {
            // The second checkbox's text only toggles it while the box is visible.
            if (_viewModel != null && _viewModel.Checkbox2Visible == Visibility.Visible)
            {
                _viewModel.Checkbox2Checked = !_viewModel.Checkbox2Checked;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null && !_viewModel.RequireAcceptance)
            {
                _viewModel.DismissCommand.Execute(null);
            }
        }

        private void CloseDialog()
        {
            // The _closed flag makes repeated Closed notifications harmless. The handler is
            // detached before Close so the view model no longer calls into a closed window.
            if (_closed)
            {
                return;
            }

            _closed = true;
            _viewModel.RemoveClosed(OnViewModelClosed);
            Close();
        }
    }
}
