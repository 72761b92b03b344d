using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using BrareRia.Common.Models;
using BrareRia.ViewModels;

namespace Dialogs
{
    /// <summary>
    /// CD 파일 다중 미리보기 윈도우
    /// </summary>
    public sealed partial class MultiPreviewWindow : Window
    {
        /// <summary>고정 토글 핸들러</summary>
        private Action<bool> OnPinToggled;

        /// <summary>파일 변경 요청 핸들러</summary>
        private Action<string> OnFileSelected;

        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="filePaths">파일 경로 목록</param>
        public MultiPreviewWindow(List<string> filePaths)
        {
            InitializeComponent();
            // The view model lives only in DataContext. The accessors below cast DataContext to
            // reach it, so they return null or false if DataContext no longer holds it.
            var viewModel = new CdrFileMultiPreviewViewModel(filePaths);
            DataContext = viewModel;

            // 윈도우 고정 상태 변경 시 원본 미리보기 연동
            viewModel.PropertyChanged += (sender, e) =>
            {
                // Only IsPinned changes are forwarded. If no pin handler is registered, the change
                // is dropped.
                if (e.PropertyName == nameof(CdrFileMultiPreviewViewModel.IsPinned))
                {
                    OnPinToggled?.Invoke(viewModel.IsPinned);
                }
            };

            // The lambda reads OnFileSelected when a file changes, not now, so handlers added
            // later through AddPathHandler(Action<string>) are still called.
            viewModel.AddFileChangedHandler((filePath) => OnFileSelected?.Invoke(filePath));

            // 윈도우 닫기 시 창 크기 저장
            this.Closed += CdrFileMultiPreviewWindow_Closed;

            // 창 크기 복원
            var settings = PreviewSettingsStore.GetPreview();
            // A stored size is applied only when WindowSizing.IsWithinLimit accepts it against
            // MinWidth or MinHeight. Otherwise the XAML size stays.
            if (WindowSizing.IsWithinLimit(settings.MultiPreviewWindowWidth, MinWidth))
            {
                Width = settings.MultiPreviewWindowWidth;
            }

            if (WindowSizing.IsWithinLimit(settings.MultiPreviewWindowHeight, MinHeight))
            {
                Height = settings.MultiPreviewWindowHeight;
            }

            // Ctrl+키보드 열(Column) 수 조절 추적
            this.KeyDown += OnWindowKeyDown;
            // These keep _isCtrlHeld current, and the wheel handler reads that flag instead of the
            // keyboard state.
            this.KeyUp += OnWindowKeyUp;

            // Ctrl+마우스 휠 열(Column) 수 조절
            this.PreviewMouseWheel += OnWindowPreviewMouseWheel;
        }

        /// <summary>
        /// 고정 상태 변경 핸들러를 등록합니다.
        /// </summary>
        /// <param name="handler"></param>
        public void AddPathHandler(Action<bool> handler)
        {
            // The overloads differ only by delegate type. Action<bool> handlers receive the pin
            // state, and Action<string> handlers receive the selected file path.
            OnPinToggled += handler;
        }

        /// <summary>
        /// 고정 상태 변경 핸들러를 해제합니다.
        /// </summary>
        /// <param name="handler"></param>
        public void RemovePathHandler(Action<bool> handler)
        {
            // Removing a handler that was never added leaves the delegate unchanged.
            OnPinToggled -= handler;
        }

        /// <summary>
        /// 원본 파일 열기 요청 핸들러를 등록합니다.
        /// </summary>
        /// <param name="handler"></param>
        public void AddPathHandler(Action<string> handler)
        {
            OnFileSelected += handler;
        }

        /// <summary>
        /// 원본 파일 열기 요청 핸들러를 해제합니다.
        /// </summary>
        /// <param name="handler"></param>
        public void RemovePathHandler(Action<string> handler)
        {
            OnFileSelected -= handler;
        }

        /// <summary>
        /// 현재 다중 미리보기에 표기 중인 파일 경로 목록을 반환합니다.
        /// </summary>
        /// <returns></returns>
        public List<string> GetFilePaths()
        {
            return (DataContext as CdrFileMultiPreviewViewModel)?.FilePaths;
        }

        /// <summary>
        /// 다중 미리보기 창의 고정 여부
        /// </summary>
        public bool IsPinned => (DataContext as CdrFileMultiPreviewViewModel)?.IsPinned ?? false;

        /// <summary>
        /// 다중 미리보기 파일 목록 갱신
        /// </summary>
        /// <param name="filePaths"></param>
        public void SetFilePaths(List<string> filePaths)
        {
            (DataContext as CdrFileMultiPreviewViewModel)?.ReloadFilePaths(filePaths);
        }

        /// <summary>
        /// 윈도우 드래그 이동
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles maximize and returns, so DragMove is not started for the same
            // click.
            if (e.ClickCount == 2)
            {
                ToggleMaximizeRestore();
                return;
            }

            DragMove();
        }

        /// <summary>
        /// 최대화 버튼 클릭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximizeRestore();
        }

        /// <summary>
        /// 창을 토글하여 복원 / 최대화 처리
        /// </summary>
        private void ToggleMaximizeRestore()
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        #region Ctrl+마우스 휠로 열(Column) 수 조절

        /// <summary>Ctrl 키 상태</summary>
        private bool _isCtrlHeld;

        /// <summary>
        /// Ctrl+마우스 휠로 열(Column) 수를 조절합니다.
        /// </summary>
        private void OnWindowPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel event passes through untouched, so normal scrolling still
            // works.
            if (!_isCtrlHeld)
            {
                return;
            }

            var settings = PreviewSettingsStore.GetPreview();

            // Wheel up lowers the column count, giving larger previews, and wheel down raises it.
            // For example, 4 columns becomes 3 or 5.
            if (e.Delta > 0)
            {
                PreviewSettingsStore.SetZoomLevel(settings.ColumnCount - 1, true);
            }
            else
            {
                PreviewSettingsStore.SetZoomLevel(settings.ColumnCount + 1, true);
            }

            // Marking the tunneling event handled keeps the bubbling MouseWheel from also
            // scrolling the content.
            e.Handled = true;
        }

        /// <summary>
        /// 키 업 처리
        /// </summary>
        private void OnWindowKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                _isCtrlHeld = false;
            }
        }

        /// <summary>
        /// 키 다운 처리
        /// </summary>
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                _isCtrlHeld = true;
            }
        }
        #endregion

        /// <summary>
        /// Window Closed 처리
        /// </summary>
        private void CdrFileMultiPreviewWindow_Closed(object sender, EventArgs e)
        {
            var size = WindowSizing.GetWindowSize(this);
            // A zero or negative size is not saved, so an unusable measurement never overwrites
            // the stored size.
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            PreviewSettingsStore.SetPageOffset(size.Width, size.Height);
        }
    }
}
