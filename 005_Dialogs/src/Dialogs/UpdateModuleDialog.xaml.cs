/*
 * Shows a modal list of update packages and records which action the user picked in Result. Result
 * starts as Dismissed, and only the Install, Later and NeverAsk buttons change it before closing.
 * The close button, the Esc key and the window's own close box all leave Dismissed. ShowPrompt
 * builds the window and makes the visible main window its owner, or centers it on screen
 * otherwise. It then blocks in ShowDialog and returns Result.
 */
using System.Windows;
using System.Windows.Input;
using BrareRia.Views;

namespace Dialogs
{
    /// <summary>
    /// 업데이트 안내 UI 표시를 담당하는 다이얼로그
    /// </summary>
    public sealed partial class UpdatePromptWindow : Window
    {
        /// <summary>
        /// UpdatePromptWindow 초기화
        /// </summary>
        /// <param name="packages">업데이트 대상 목록</param>
        public UpdatePromptWindow(System.Collections.Generic.IEnumerable<PackageInfo> packages)
        {
            InitializeComponent();

            // The sequence is bound as given, so an empty one simply shows an empty list.
            PackageList.ItemsSource = packages;
        }

        /// <summary>
        /// 업데이트 다이얼로그 결과
        /// </summary>
        public UpdatePromptResult Result { get; private set; } = UpdatePromptResult.Dismissed;

        /// <summary>
        /// 업데이트 다이얼로그 결과 열거형
        /// </summary>
        public enum UpdatePromptResult
        {
            /// <summary>
            /// This is the value for every close that does not go through one of the three action
            /// buttons.
            /// </summary>
            Dismissed,      // 대화 상자 닫힘
            Install,        // 설치
            Later,          // 나중에 설치
            NeverAsk        // 다시 묻지 않기
        }

        /// <summary>
        /// 행(Row) 표시용 항목
        /// </summary>
        public sealed class PackageInfo
        {
            public string Name { get; set; }
            public string Version { get; set; }
        }

        /// <summary>
        /// Each action handler sets Result before calling Close, so the value is in place when
        /// ShowDialog returns in ShowPrompt.
        /// </summary>
        private void OnInstallClick(object sender, RoutedEventArgs e)
        {
            Result = UpdatePromptResult.Install;
            this.Close();
        }

        private void OnLaterClick(object sender, RoutedEventArgs e)
        {
            Result = UpdatePromptResult.Later;
            this.Close();
        }

        private void OnNeverAskClick(object sender, RoutedEventArgs e)
        {
            Result = UpdatePromptResult.NeverAsk;
            this.Close();
        }

        /// <summary>
        /// Result is not touched here, so it stays Dismissed.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Esc 키로 닫기
        /// </summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Handled is set, so base.OnKeyDown is skipped and Esc goes no further; Result
                // stays Dismissed.
                e.Handled = true;
                this.Close();
                return;
            }

            base.OnKeyDown(e);
        }

        private void OnWindowDragMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove is only called while the left button is down, because WPF's DragMove
                // throws otherwise.
                this.DragMove();
            }
        }

        /// <summary>
        /// 업데이트 다이얼로그 표시
        /// </summary>
        /// <param name="packages">PackageInfo 컬렉션</param>
        /// <returns>사용자의 선택 결과</returns>
        public static UpdatePromptResult ShowPrompt(System.Collections.Generic.IEnumerable<PackageInfo> packages)
        {
            UpdatePromptWindow dialog = new UpdatePromptWindow(packages);
            var mainWindow = Application.Current?.MainWindow;

            // Owner is only attached when the main window is shown; a hidden owner would give no
            // useful centering.
            if (mainWindow != null && mainWindow.IsVisible)
            {
                dialog.Owner = mainWindow;
                (mainWindow as MainView)?.PrepareOwnerForDialog();
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // The finally block restores the main window's occupancy even if ShowDialog throws,
            // and it runs in both branches above.
            try
            {
                dialog.ShowDialog();
                return dialog.Result;
            }
            finally
            {
                (Application.Current?.MainWindow as MainView)?.RestoreOwnerOccupancy();
            }
        }
    }
}
