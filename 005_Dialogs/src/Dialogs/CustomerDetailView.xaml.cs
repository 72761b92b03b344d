using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using BrareRia.SelroNex.ViewModels;

namespace Dialogs
{
    /// <summary>
    /// 고객사 상세 팝업
    /// </summary>
    public sealed partial class CustomerDetailDialog : SelroNexDialogBase
    {
        /// <summary>
        /// CustomerDetailDialog Initialize
        /// </summary>
        public CustomerDetailDialog()
        {
            // InitializeComponent must run first, because DataGrid does not exist until it does.
            this.InitializeComponent();

            // ★ 행 우클릭 [보기] 권한 검사 주입
            this.DataGrid.PermissionCheck = this.CheckPermission;

            // ★ DataContext 변경 시 PropertyChanged 구독
            this.DataContextChanged += this.OnDataContextChanged;

            // ★ 행에 우클릭 시 [보기] 메뉴 동적 삽입
            this.DataGrid.RowMenuRequested = this.OnRowMenuRequested;
        }

        /// <summary>
        /// 다이얼로그 표시
        /// </summary>
        internal void ShowWithOwner(Window owner)
        {
            // ShowDialog blocks until the dialog closes.
            this.Owner = owner;
            this.ShowDialog();
        }

        /// <summary>
        /// 지정한 형식의 상위 요소를 찾습니다.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(start);
            // The search starts at the parent, so start itself is never matched. It returns null
            // when no ancestor has type T.
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as T;
        }

        /// <summary>
        /// 도움말 영역의 그림자 제거
        /// </summary>
        private void HelpBorder_Loaded(object sender, RoutedEventArgs e)
        {
            // Only ancestors of sender are searched, by Name, and the nearest one named HelpBorder
            // wins.
            var helpBorder = FindWindowAnchorChildByName(sender as DependencyObject, "HelpBorder");
            // No match leaves the shadow as it is.
            if (helpBorder != null)
            {
                MaterialDesignThemes.Wpf.ShadowAssist.SetShadowDepth(helpBorder, MaterialDesignThemes.Wpf.ShadowDepth.Depth0);
            }
        }

        private static DependencyObject FindWindowAnchorChildByName(DependencyObject start, string targetName)
        {
            var parent = VisualTreeHelper.GetParent(start);
            while (parent != null)
            {
                if (parent is FrameworkElement fe && fe.Name == targetName)
                {
                    return parent;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }

        /// <summary>
        /// 권한을 확인하고 UI 요소의 IsEnabled 상태를 결정된 값을 반환합니다.
        /// </summary>
        /// <returns>접근 권한</returns>
        private bool CheckPermission(string menuType)
        {
            // Without a CustomerDetailViewModel, every menu type is denied.
            return (this.DataContext as CustomerDetailViewModel)?.IsPermitted(menuType) ?? false;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is CustomerDetailViewModel vm)
            {
                vm.PropertyChanged += (s, ev) =>
                {
                    // ★ viewModel.CustomerOrders가 새로 할당될 때
                    if (ev.PropertyName == nameof(CustomerDetailViewModel.Orders))
                    {
                    }
                };
            }
        }

        /// <summary>
        /// 행에 동적 메뉴 항목 삽입
        /// </summary>
        private void OnRowMenuRequested(object sender, ContextMenu contextMenu)
        {
            // The item is added only for OrderModel rows while a CustomerDetailViewModel is set.
            // Otherwise the menu is left as passed in.
            if (sender is OrderModel orderModel &&
                this.DataContext is CustomerDetailViewModel viewModel)
            {
                // ★ [보기] 메뉴 항목 추가 → ViewOrderCommand와 연결
                contextMenu.Items.Add(DrareriaShared.UI.SelroNexIcons.IconMenuItem(
                    "보기",
                    "\ue8a1",
                    viewModel.ViewOrderCommand,
                    orderModel,
                    true));
            }
        }
    }
}
