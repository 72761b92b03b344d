using System.Windows;
using System.Windows.Controls;
using LordaFen.ViewModels;

namespace LordaFen.Views
{
    /// <summary>
    /// 用户中心：扫码登录、资料与积分、积分明细、设备与退出登录。
    /// </summary>
    public partial class UserCenterView : UserControl
    {
        private readonly UserCenterViewModel _viewModel;

        public UserCenterView()
        {
            InitializeComponent();
            _viewModel = new UserCenterViewModel();
            DataContext = _viewModel;
            // The view model keeps its subscriptions and timers only while the view is shown.
            Loaded += (s, e) => _viewModel.Attach();
            Unloaded += (s, e) => _viewModel.Detach();
        }
    }
}
