/*
 * Hosts its own RechargeViewModel and ties its lifetime to the view. On Loaded it calls Activate
 * and then a silent goods refresh; on Unloaded it calls Deactivate; and each time the view becomes
 * visible it refreshes again. Loaded and visibility can both fire on first display, so goods may
 * be refreshed twice.
 */
using System.Windows;
using System.Windows.Controls;
using LordaFen.ViewModels;

namespace LordaFen.Views
{
    /// <summary>
    /// PriceManagerView 的交互逻辑。
    /// </summary>
    public partial class PriceManagerView : UserControl
    {
        /// <summary>
        /// 初始化价格管理视图。
        /// </summary>
        public PriceManagerView()
        {
            InitializeComponent();

            // 直接设置DataContext为新创建的ViewModel实例
            DataContext = new RechargeViewModel();

            // 在界面加载时激活并刷新商品
            Loaded += OnLoaded;

            this.Unloaded += OnUnloaded;

            // 监听可见性变化（切换到本页时刷新商品）
            IsVisibleChanged += OnIsVisibleChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again after Unloaded when the view re-enters the tree, so Activate
            // and Deactivate are paired across those events.
            if (DataContext is RechargeViewModel vm)
            {
                vm.Activate();
                vm.RefreshGoodsSilently();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is RechargeViewModel vm)
            {
                vm.Deactivate();
            }
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Fires on both hiding and showing; only the transition to visible triggers a refresh.
            if (IsVisible)
            {
                if (DataContext is RechargeViewModel vm)
                {
                    vm.RefreshGoodsSilently();
                }
            }
        }
    }
}
