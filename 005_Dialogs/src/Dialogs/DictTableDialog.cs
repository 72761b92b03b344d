/*
 * A WPF window for maintaining one kind of dictionary table. It builds the table's view model from
 * the given service and kind, loads the entries once the window has loaded, and routes add, edit,
 * row double-click, active toggling and reordering to that view model. Editing and reordering open
 * as DialogHost overlays, and one flag shared by both paths stops a second overlay from opening
 * while one is showing. The edit overlay keeps reappearing until a delete or save succeeds or the
 * user leaves it another way, and exceptions from either overlay are reported in an error message
 * box.
 */
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Services;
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
    /// <summary>
    /// DictTableDialog.xaml 的交互逻辑
    /// </summary>
    public sealed partial class DictTableDialog : SelroNexDialogBase
    {
        /// <summary>
        /// 当前字典表界面的 ViewModel。
        /// </summary>
        private readonly BrareRia.SelroNex.ViewModels.DictTableViewModel ReactionArgsViewModel;

        /// <summary>
        /// 弹窗宿主的重复打开防护标记。
        /// </summary>
        private bool _isDialogOpening;

        /// <summary>
        /// 创建字典表维护窗口。
        /// </summary>
        /// <param name="service">提供当前参数或服务实例的输入值。</param>
        /// <param name="kind">指定当前字典类型或界面种类的输入值。</param>
        internal DictTableDialog(ISelroNexService service, BrareRia.SelroNex.ViewModels.DictTableViewModel.TableKind kind)
        {
            InitializeComponent();
            // The view model must exist before the next two lines, because both the DataContext
            // and the column visibility are read from it.
            ReactionArgsViewModel = new BrareRia.SelroNex.ViewModels.DictTableViewModel(service, kind);
            DataContext = this.GetViewModel();
            // Visibility is assigned once here rather than bound, so it reflects ShowSpecialColumn
            // as it stands at construction.
            SpecialColumn.Visibility = this.GetViewModel().ShowSpecialColumn ? Visibility.Visible : Visibility.Collapsed;
            // Entries are loaded on Loaded rather than in the constructor, so loading starts only
            // once the window is shown.
            Loaded += this.DialogLoaded;
        }

        /// <summary>
        /// 返回当前窗口的 ViewModel。
        /// </summary>
        internal BrareRia.SelroNex.ViewModels.DictTableViewModel GetViewModel()
        {
            return ReactionArgsViewModel;
        }

        /// <summary>
        /// 关闭窗口并返回成功结果。
        /// </summary>
        private void CloseDialog(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// 新增条目。
        /// </summary>
        private async void AddEntityClick(object sender, RoutedEventArgs e)
        {
            // A null item means a new entry, and that null is passed on to both the edit view
            // model and SearchItemNames.
            await this.EditItemAsync(null);
        }

        /// <summary>
        /// 编辑按钮所在行的条目。
        /// </summary>
        private async void EditEntityClick(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its row item in Tag, and a button without one is ignored.
            object item = (sender as FrameworkElement)?.Tag;
            if (item == null)
            {
                return;
            }

            await this.EditItemAsync(item);
        }

        /// <summary>
        /// 切换条目的启用状态。
        /// </summary>
        private async void ActiveCheckedChanged(
            object sender,
            RoutedEventArgs e)
        {
            if (!(sender is ToggleButton toggle) ||
                toggle.DataContext == null)
            {
                return;
            }

            // An indeterminate toggle (IsChecked null) counts as inactive.
            await this.GetViewModel().SetItemActiveAsync(toggle.DataContext, toggle.IsChecked == true);
        }

        /// <summary>
        /// 行双击编辑。
        /// </summary>
        private async void DataGridMouseDouble(
            object sender,
            MouseButtonEventArgs e)
        {
            var grid = (DataGrid)sender;
            // ContainerFromElement finds the row holding the clicked element, so double-clicks on
            // headers or on empty grid space yield no row and are ignored.
            if (!(ItemsControl.ContainerFromElement(
                    grid, e.OriginalSource as DependencyObject) is DataGridRow row))
            {
                return;
            }

            DependencyObject source = e.OriginalSource as DependencyObject;
            // The walk climbs from the clicked element up to its row. If a button lies on that
            // path, the double-click belongs to the button and no edit overlay is opened.
            while (source != null &&
                !(source is DataGridRow))
            {
                if (source is ButtonBase)
                {
                    return;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            await this.EditItemAsync(row.Item);
        }

        /// <summary>
        /// 打开排序编辑弹层。
        /// </summary>
        private async void ManageEntityClick(object sender, RoutedEventArgs e)
        {
            // Reordering needs at least two entries, so with zero or one the click does nothing.
            if (_isDialogOpening || this.GetViewModel().Items.Count < 2)
            {
                return;
            }

            _isDialogOpening = true;
            try
            {
                var content = new DictTableEditor(this.GetViewModel());
                // The overlay's result is discarded because the editor works directly on the
                // shared view model.
                _ = await DialogHost.Show(content, ResourceStrings.fqv(-1226135241));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ResourceStrings.fqv(-1226119360) + ex.Message, ResourceStrings.fqv(-1226134860), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Clearing the flag in finally lets overlays open again even after an exception.
                _isDialogOpening = false;
            }
        }

        /// <summary>
        /// 打开条目编辑弹层，处理保存与删除。
        /// </summary>
        private async Task EditItemAsync(object editingItem)
        {
            // This flag is shared with ManageEntityClick, so at most one overlay of either kind is
            // open at a time.
            if (_isDialogOpening)
            {
                return;
            }

            _isDialogOpening = true;
            try
            {
                // The edit view model is created once, outside the loop, so entered values survive
                // when the overlay is shown again.
                var viewModel = new BrareRia.SelroNex.ViewModels.DictEditDialogViewModel(this.GetViewModel().Kind, editingItem, this.GetViewModel().SearchItemNames(editingItem));
                var content = new TextEntryControl
                {
                    DataContext = viewModel
                };

                while (true)
                {
                    // A result that is not a string becomes null and falls through to the final
                    // branch, which closes the overlay.
                    string action = await DialogHost.Show(content, ResourceStrings.fqv(-1226135241)) as string;
                    if (action == ResourceStrings.fqv(-1226135205))
                    {
                        // A declined confirmation shows the same overlay again instead of closing
                        // it.
                        if (!this.ConfirmDelete(viewModel))
                        {
                            continue;
                        }

                        // If the delete reports failure, the loop runs again and the overlay
                        // reappears.
                        if (await this.GetViewModel().DeleteItemAsync(editingItem))
                        {
                            break;
                        }
                    }
                    else if (action == ResourceStrings.fqv(-1226135258))
                    {
                        // A failed save likewise reopens the overlay with the user's input still
                        // in place.
                        if (await this.GetViewModel().SaveItemAsync(viewModel.BuildResult()))
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ResourceStrings.fqv(-1226131226) + ex.Message, ResourceStrings.fqv(-1226134860), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isDialogOpening = false;
            }
        }

        /// <summary>
        /// 询问是否删除当前条目。
        /// </summary>
        private bool ConfirmDelete(BrareRia.SelroNex.ViewModels.DictEditDialogViewModel viewModel)
        {
            // A null name is shown as empty, and surrounding spaces are trimmed before it is
            // shown.
            string name = (viewModel.Name ?? string.Empty).Trim();
            // No is the default button, so pressing Enter does not delete the entry.
            return MessageBox.Show(this, ResourceStrings.fqv(-1226163557) + viewModel.ItemNoun + ResourceStrings.fqv(-1226118005) + name + ResourceStrings.fqv(-1226119321), ResourceStrings.fqv(-1226131413), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// 窗口加载后读取条目。
        /// </summary>
        private async void DialogLoaded(object sender, RoutedEventArgs e)
        {
            await this.GetViewModel().LoadItemsAsync();
        }
    }
}
