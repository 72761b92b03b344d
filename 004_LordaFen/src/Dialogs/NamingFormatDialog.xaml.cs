/*
 * Hosts a NamingFormatViewModel built from a template library and wires its import and export
 * callbacks to standard file dialogs. Edit shows the dialog modally and returns the view model's
 * rebuilt library only when DialogResult is true, which both the Save button and the save choice
 * on close set. An inner action prompt (rename, segment edit, confirm, export) takes Escape and
 * Enter and gets focus once shown. Closing while that prompt is open only dismisses the prompt.
 * Unsaved changes are guarded in OnClosing through the replaceable UnsavedChangesPrompt and the
 * _closeConfirmed flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using LordaFen.Utils;
using LordaFen.Utils.Naming;
using LordaFen.ViewModels;
using DrareriaShared.UI.Controls;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;

namespace Dialogs
{
    /// <summary>
    /// 文件名格式模板配置弹窗。
    /// 详细编辑行为由 NamingFormatViewModel 提供；本窗负责导入/导出的文件对话框、
    /// 动作提示的键盘与焦点处理，以及有未保存修改时的关闭确认。
    /// </summary>
    internal sealed partial class NamingFormatDialog : SelroNexDialogBase
    {
        private NamingFormatViewModel _viewModel;
        /// <summary>
        /// Set once the user chooses save or discard, so the re-entered OnClosing from the deferred
        /// close skips the dirty prompt; it is never reset.
        /// </summary>
        private bool _closeConfirmed;

        private NamingFormatDialog(NamingTemplateLibrary library, string activeTemplateId)
        {
            InitializeComponent();
            SetViewModel(new NamingFormatViewModel(library, activeTemplateId));
            // The view model calls these callbacks, and this window supplies the file dialogs
            // owned by itself.
            GetViewModel().ExportPrompt = ExportPrompt;
            GetViewModel().ImportPrompt = ImportFromFile;
            DataContext = GetViewModel();
        }

        /// <summary>
        /// 有未保存修改时关闭前的询问：保存、放弃或取消。
        /// </summary>
        internal static Func<Window, ChoiceResult> UnsavedChangesPrompt = ConfirmUnsavedChanges;

        internal NamingFormatViewModel GetViewModel()
        {
            return _viewModel;
        }

        private void SetViewModel(NamingFormatViewModel value)
        {
            _viewModel = value;
        }

        /// <summary>
        /// 打开弹窗：传入独立模板库与当前体系模板 Id。
        /// 保存后返回整体库；取消/关闭返回 null。
        /// </summary>
        internal static NamingTemplateLibrary Edit(Window owner, NamingTemplateLibrary library, string activeTemplateId)
        {
            var dialog = new NamingFormatDialog(library, activeTemplateId);
            if (owner != null)
                dialog.Owner = owner;
            else
                WindowPlacement.PlaceWindow(dialog, false);
            // DialogResult becomes true only through the Save button or save-on-close, and only
            // then is the view model turned into a library.
            var saved = dialog.ShowDialog() == true;
            return saved ? dialog.GetViewModel().ToLibrary() : null;
        }

        /// <summary>
        /// 「选择命名文件」：弹出标准文件对话框选 .json 文件并读文本。
        /// 返回 null 表示未选择或读取失败。
        /// </summary>
        private static string ImportPrompt(Window owner)
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择命名格式文件",
                Filter = "JSON 文件 (*.json)|*.json|所有文件 (*.*)|*.*",
                CheckFileExists = true,
            };
            var result = dialog.ShowDialog(owner);
            // Cancelling the file dialog and a read failure both return null; a failure also shows
            // a warning with the exception message.
            if (result != true) return null;
            try
            {
                return File.ReadAllText(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取命名文件失败：" + ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        /// <summary>
        /// 「为分享打包」：弹出另存为对话框导出模板；
        /// 用作 VM.ExportPrompt 回调；参数为要打包的模板集合；返回实际导出数量。
        /// </summary>
        private int ExportPrompt(IEnumerable<NamingTemplate> templates)
        {
            // Built-in templates are dropped, so null or all-built-in input returns 0 before any
            // dialog opens.
            var list = templates == null
                ? new List<NamingTemplate>()
                : templates.Where(t => !t.IsBuiltin).ToList();
            if (list.Count == 0)
                return 0;

            // The suggested name for a single template is its own name, so Daily gives Daily.json.
            // Several templates get a pack name stamped with today's date as yyyyMMdd.
            var dialog = new SaveFileDialog
            {
                Title = "为分享打包命名格式",
                Filter = "JSON 文件 (*.json)|*.json|所有文件 (*.*)|*.*",
                DefaultExt = ".json",
                AddExtension = true,
                FileName = list.Count == 1
                    ? list[0].Name + ".json"
                    : "命名格式包-" + DateTime.Now.ToString("yyyyMMdd") + ".json",
            };
            var result = dialog.ShowDialog(this);
            if (result != true) return 0;
            try
            {
                // The count is returned only after WriteAllText succeeds; cancelling or a write
                // error returns 0.
                File.WriteAllText(dialog.FileName, NamingTemplateTransfer.ToFileJson(list));
                return list.Count;
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出命名文件失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 0;
            }
        }

        private void ActionHost_DialogOpened(object sender, DialogOpenedEventArgs eventargs)
        {
            // Deferred to Loaded priority so the prompt's controls exist and are laid out before
            // MoveToActionDialog focuses them.
            Dispatcher.BeginInvoke(new Action(MoveToActionDialog), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ActionButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible matters; hiding does nothing.
            if (!(e.NewValue is bool) || !(bool)e.NewValue) return;
            // 按钮重新可见后再聚焦到它
            Dispatcher.BeginInvoke(new Action(() => ((UIElement)sender).Focus()), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// 动作提示出现时键盘快捷：Esc = 取消，Enter = 确认。
        /// 处理过的按键 Handled=true，避免事件继续传到下层按钮或文本框。
        /// </summary>
        private void NamingFormatDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys pass through untouched unless an action prompt is open.
            if (_viewModel == null || !_viewModel.IsActionDialogOpen)
                return;
            if (_viewModel.IsOptionDeleteConfirmOpen)
            {
                // In the option-delete confirmation, Escape cancels. Enter also cancels, unless a
                // button has focus, in which case the button handles it.
                if (e.Key == Key.Escape || (e.Key == Key.Enter && !(Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)))
                {
                    _viewModel.CancelOptionDeleteCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                _viewModel.CancelActionDialogCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // 在添加选项的输入框内按 Enter 视作提交当前输入
                if (AddSegmentBox != null && AddSegmentBox.IsKeyboardFocusWithin)
                {
                    _viewModel.AddSegmentOptionCommand.Execute(null);
                    e.Handled = true;
                }
                else if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)
                {
                    // 焦点在按钮上：让按钮自己处理 Enter
                    return;
                }
                else
                {
                    // Enter is marked handled even when confirm cannot execute, so it never
                    // reaches the controls beneath.
                    if (_viewModel.ConfirmActionDialogCommand.CanExecute(null))
                        _viewModel.ConfirmActionDialogCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }

        private void SegmentGrip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListDragSort.GripDown(sender, e);
        }

        private void SegmentGrip_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListDragSort.GripUp(sender, e);
        }

        private void SegmentGrip_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            ListDragSort.GripMove(sender, e);
        }

        private void UsedSegmentsItemsControl_DragOver(object sender, DragEventArgs e)
        {
            ListDragSort.DragOver((System.Windows.Controls.ItemsControl)sender, e);
        }

        private void UsedSegmentsItemsControl_DragLeave(object sender, DragEventArgs e)
        {
            ListDragSort.DragLeave((System.Windows.Controls.ItemsControl)sender, e);
        }

        private void UsedSegmentsItemsControl_Drop(object sender, DragEventArgs e)
        {
            int fromIndex, insertionIndex;
            // The view model moves the segment only when the drop succeeds, using the source and
            // insertion indexes from TryDrop.
            if (ListDragSort.TryDrop((System.Windows.Controls.ItemsControl)sender, e, out fromIndex, out insertionIndex))
                GetViewModel().MoveSegment(fromIndex, insertionIndex);
        }

        private void MarkViewModelClean()
        {
            if (GetViewModel() != null)
                GetViewModel().MarkClean();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // 动作提示未关闭时，只退出内部提示，不让弹窗直接关闭。
            if (GetViewModel() != null && GetViewModel().IsActionDialogOpen)
            {
                // The inner prompt is dismissed and the window close is cancelled; base.OnClosing
                // still runs with Cancel set.
                GetViewModel().CancelActionDialogCommand.Execute(null);
                e.Cancel = true;
                base.OnClosing(e);
                return;
            }

            // 有未保存修改时先询问：保存、放弃或取消关闭。
            if (!_closeConfirmed && GetViewModel() != null && GetViewModel().IsDirty)
            {
                e.Cancel = true;
                // The close is cancelled before asking. A null prompt counts as None, which keeps
                // the dialog open.
                var choice = UnsavedChangesPrompt == null
                    ? ChoiceResult.None
                    : UnsavedChangesPrompt(this);
                switch (choice)
                {
                    // Save marks the view model clean, then sets DialogResult through the
                    // dispatcher. That close happens after the current Closing event ends, and it
                    // finds nothing dirty.
                    case ChoiceResult.Primary:
                        _closeConfirmed = true;
                        MarkViewModelClean();
                        Dispatcher.BeginInvoke(new Action(CloseWithSave));
                        break;
                    // Discard re-enters OnClosing through a deferred Close, where _closeConfirmed
                    // skips the prompt. DialogResult stays unset, so Edit returns null.
                    case ChoiceResult.Secondary:
                        _closeConfirmed = true;
                        Dispatcher.BeginInvoke(new Action(Close));
                        break;
                }
                return;   // 取消 / 保存后不继续走 base.OnClosing
            }

            base.OnClosing(e);
        }

        private string ImportFromFile()
        {
            return ImportPrompt(this);
        }

        /// <summary>
        /// The default unsaved-changes prompt: the two-way choice dialog, where the primary answer
        /// saves, the secondary discards and closing it cancels.
        /// </summary>
        private static ChoiceResult ConfirmUnsavedChanges(Window owner)
        {
            return ChoiceDialog.Prompt(owner);
        }

        /// <summary>
        /// 将焦点放到当前动作提示的对应控件：
        ///   · 改名框 → 聚焦并全选
        ///   · 片段编辑框 → 聚焦并全选
        ///   · 确认类提示 → 聚焦确认按钮
        ///   · 导出提示 → 聚焦导出区域
        /// </summary>
        private void MoveToActionDialog()
        {
            if (GetViewModel() == null)
                return;

            // Only the first open prompt in this order gets focus, and a missing named control
            // just skips focusing.
            if (GetViewModel().IsNameDialogOpen)
            {
                if (NameTextBox == null)
                    return;
                NameTextBox.Focus();
                NameTextBox.SelectAll();
            }
            else if (GetViewModel().IsSegmentEditorOpen)
            {
                if (SegmentTextBox == null)
                    return;
                SegmentTextBox.Focus();
                SegmentTextBox.SelectAll();
            }
            else if (GetViewModel().IsConfirmDialogOpen)
            {
                if (ConfirmButton != null)
                    ConfirmButton.Focus();
            }
            else if (GetViewModel().IsExportDialogOpen)
            {
                if (ExportBorder != null)
                    ExportBorder.Focus();
            }
        }

        private void CloseWithSave()
        {
            DialogResult = true;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the dirty state first lets OnClosing close without prompting once
            // DialogResult closes the window.
            MarkViewModelClean();
            DialogResult = true;
        }
    }
}
