using System.Windows;
using System.Windows.Input;
using BrareRia.Common;
using BrareRia.Views;
using SilverUtil.Logging;

namespace Dialogs
{
    /// <summary>
    /// 메시지 토스트 커스텀 팝업 윈도우
    /// </summary>
    public sealed partial class MessageDialog : Window
    {
        #region Field

        /// <summary> 사용자의 최종 선택 결과 반환 (Yes/확인 = true) </summary>
        private bool _result = false;

        /// <summary> 확인 여부 반환 (확인 = true) </summary>
        private bool _foolcancel = false;

        #endregion Field

        /// <summary>
        /// Toast 생성자
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="messageType">메시지 유형</param>
        /// <param name="buttonType"> 버튼 표시 형태 [OK, OKCancel, YesNo] </param>
        /// <param name="yesText"></param>
        /// <param name="noText"></param>
        public MessageDialog(string title, string message, MessageKind messageType = MessageKind.Info, DialogAction buttonType = DialogAction.OK, string yesText = null, string noText = null)
        {
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;

            // 메시지 유형에 따른 배경색 (메시지별 배경색을 다르게 표시)
            var brush = TryFindResource("Toast.InfoBackground") as System.Windows.Media.Brush;

            // Warning and Error share the error background, and every other kind keeps the info
            // brush. A missing resource gives a null brush.
            if (messageType == MessageKind.Warning || messageType == MessageKind.Error)
            {
                brush = TryFindResource("Toast.ErrorBackground") as System.Windows.Media.Brush;
            }

            HeaderBorder.Background = brush;

            // 버튼레이아웃 설정
            switch (buttonType)
            {
                // In every layout, noText labels PrimaryButton and yesText labels SecondaryButton.
                // A null value falls back to the built-in text.
                case DialogAction.OKCancel:
                    PrimaryButton.Content = noText ?? "중단";
                    PrimaryButton.Visibility = Visibility.Visible;
                    SecondaryButton.Content = yesText ?? "확인";
                    break;

                case DialogAction.YesNo:
                    PrimaryButton.Content = noText ?? "No";
                    PrimaryButton.Visibility = Visibility.Visible;
                    SecondaryButton.Content = yesText ?? "Yes";
                    break;
                case DialogAction.ViewDetail:
                    PrimaryButton.Content = noText ?? "자세히 보기";
                    PrimaryButton.Visibility = Visibility.Visible;
                    SecondaryButton.Content = yesText ?? "중단";
                    break;
                case DialogAction.InstallModule:
                    PrimaryButton.Content = noText ?? "확인";
                    PrimaryButton.Visibility = Visibility.Visible;
                    SecondaryButton.Content = yesText ?? "다운로드";
                    break;

                // OK and any unlisted value hide PrimaryButton, leaving a single button.
                default: // OK
                    PrimaryButton.Visibility = Visibility.Collapsed;
                    SecondaryButton.Content = yesText ?? "닫기";
                    break;
            }
        }


        /// <summary>
        /// 사용자가 확인을 선택했는지 여부를 반환합니다.
        /// </summary>
        /// <returns></returns>
        public bool IsAccepted()
        {
            // Both flags are always set together to the same value, so IsAccepted and IsConfirmed
            // always agree. Closing without a button leaves both false.
            return _foolcancel;
        }

        private void SetFoolcancel(bool value)
        {
            _foolcancel = value;
        }

        /// <summary>
        /// 사용자가 OK를 클릭했는지 여부를 반환합니다.
        /// </summary>
        /// <returns></returns>
        public bool IsConfirmed()
        {
            return _result;
        }

        private void SetIsOK(bool value)
        {
            _result = value;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            SetIsOK(true);
            SetFoolcancel(true);

            Close();
        }

        private void OnAbortClick(object sender, RoutedEventArgs e)
        {
            SetIsOK(false);
            SetFoolcancel(false);

            Close();
        }

        private void OnWindowDragMove(object sender, MouseEventArgs e)
        {
            // DragMove is only valid while the left button is down and throws otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// 데스크톱 쉐도우 알림
        /// </summary>
        /// <param name="title">제목</param>
        /// <param name="message">메시지</param>
        /// <param name="messageType">메시지 유형 열거형</param>
        /// <param name="buttonType">버튼 표시 형태 열거형 [OK, OKCancel, YesNo]</param>
        /// <param name="yesText">Yes 버튼 글자</param>
        /// <param name="noText">No 버튼 글자</param>
        /// <param name="dialogPosition">다이얼로그 표시 위치</param>
        /// <returns></returns>
        public static bool ShowMessage(string title, string message, MessageKind messageType, DialogAction buttonType, string yesText, string noText, System.Drawing.Point? dialogPosition)
        {
            LocalLogger.Info("ToastWindow", $"Title:{title}, MessageType:{messageType}, ButtonType:{buttonType}");

            MessageDialog toast = new MessageDialog(title, message, messageType, buttonType, yesText, noText);
            var mainWindow = Application.Current?.MainWindow;
            var mainView = mainWindow as MainView;

            // Owner is set only for a visible MainWindow, because WPF rejects an owner window that
            // has not been shown.
            if (mainWindow != null && mainWindow.IsVisible)
            {
                // MainWindow가 화면에 표시 중이면 Owner로 지정 → CenterOwner로 정확히 중앙 배치
                toast.Owner = mainWindow;
                mainView?.PrepareOwnerForDialog();
            }
            else if (dialogPosition.HasValue)
            {
                // MainWindow가 숨겨진 상태 → SourceInitialized에서 재배치
                toast.WindowStartupLocation = WindowStartupLocation.Manual;
                // The point is copied into a local for the SourceInitialized handler to use.
                var capturedPos = dialogPosition.Value;
                // SourceInitialized fires once the window handle exists and before the window
                // appears, so the native move happens before it is seen.
                toast.SourceInitialized += (s, ev) =>
                {
                    var selfHwnd = new System.Windows.Interop.WindowInteropHelper(toast).Handle;
                    NativeWindowPositioner.CenterOnPoint(selfHwnd, capturedPos);
                };
            }
            else
            {
                toast.WindowStartupLocation = WindowStartupLocation.CenterScreen; // 최후 fallback
            }

            // The finally block restores occupancy even if ShowDialog throws. The result is false
            // unless OnOkClick closed the dialog.
            try
            {
                toast.ShowDialog();

                return toast.IsAccepted();
            }
            finally
            {
                // 창 점유 표시 초기화
                mainView?.RestoreOwnerOccupancy();
            }
        }
    }
}
