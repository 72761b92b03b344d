/*
 * Lists materials through a view model built over the given service and loads them once the window
 * is loaded. Double-clicking a row, a detail button or the add button opens an edit dialog in a
 * DialogHost, and the toggle sets whether a material is active. The manage button opens a second
 * view. Both hosted dialogs share one flag, so only one of them can be open at a time.
 */
using BrareRia.SelroNex.ViewModels;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using DrareriaShared.UI.Controls;
using MaterialDesignThemes.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Dialogs
{
    internal sealed partial class MaterialManageDialog : SelroNexDialogBase
    {
        private readonly MaterialManageViewModel _viewModel;
        /// <summary>
        /// Set while either hosted dialog is showing and cleared in finally, so clicks during an
        /// open dialog are ignored instead of stacking another Show.
        /// </summary>
        private bool _editDialogOpen;

        internal MaterialManageDialog(ISelroNexService selroNexService)
        {
            InitializeComponent();
            _viewModel = new MaterialManageViewModel(selroNexService);
            DataContext = GetViewModel();
            Loaded += async (_, __) => await GetViewModel().LoadMaterialsAsync();
        }

        internal MaterialManageViewModel GetViewModel() => _viewModel;

        // ====== 详情 (双击行) ======
        private async void MaterialsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks outside any row, such as on the header or empty space, are ignored.
            if (!(ItemsControl.ContainerFromElement((DataGrid)sender, e.OriginalSource as DependencyObject) is DataGridRow))
                return;
            DependencyObject cur = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element to its row. If a button is found on the way, the
            // double-click belongs to that button and no detail dialog opens.
            while (cur != null && !(cur is DataGridRow))
            {
                if (cur is ButtonBase) return;
                cur = VisualTreeHelper.GetParent(cur);
            }
            if (GetViewModel().SelectedMaterial != null)
                await ShowDetailDialogAsync(GetViewModel().SelectedMaterial);
        }

        private async void DetailView_Click(object sender, RoutedEventArgs e)
        {
            var m = (sender as FrameworkElement)?.Tag as Material;
            if (m != null) await ShowDetailDialogAsync(m);
        }

        private async void ActiveToggle_Click(object sender, RoutedEventArgs e)
        {
            var t = sender as ToggleButton;
            // The row's material is the toggle's data context. IsChecked already holds the new
            // state, and null counts as inactive.
            var m = (t as FrameworkElement)?.DataContext as Material;
            if (m == null) return;
            await GetViewModel().SetMaterialActiveAsync(m, t.IsChecked == true);
        }

        private async void AddMaterial_Click(object sender, RoutedEventArgs e)
        {
            // A null seed makes the edit dialog start a new material.
            await ShowDetailDialogAsync(null);
        }

        private async void ManageMaterials_Click(object sender, RoutedEventArgs e)
        {
            await ShowManageViewAsync();
        }

        private async Task ShowManageViewAsync()
        {
            // With fewer than two materials the manage view does not open.
            if (_editDialogOpen || GetViewModel().Materials.Count < 2) return;
            _editDialogOpen = true;
            try
            {
                await DialogHost.Show(new MaterialManageView(GetViewModel()), "RootDialog");
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开新增弹窗失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _editDialogOpen = false; }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Reports true to the code that showed this dialog.
            DialogResult = true;
            Close();
        }

        // ====== 详情弹窗 ======
        private async Task ShowDetailDialogAsync(Material seed)
        {
            if (_editDialogOpen) return;
            _editDialogOpen = true;
            try
            {
                var vm = new MaterialEditDialogViewModel(seed);
                var content = new MaterialEditDialogView { DataContext = vm };
                while (true)
                {
                    // The same view and view model are shown on every pass, so the user's edits
                    // survive a failed save.
                    var dlgResult = await DialogHost.Show(content, ContentDialog.DialogHostId);
                    // The loop ends on any result other than OK, or when the save returns true. A
                    // save that returns false reopens the dialog.
                    if (!Equals(dlgResult, ContentDialog.DialogOk) || await GetViewModel().SaveMaterialAsync(vm.ToMaterial()))
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开详情弹窗失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _editDialogOpen = false; }
        }
    }
}
