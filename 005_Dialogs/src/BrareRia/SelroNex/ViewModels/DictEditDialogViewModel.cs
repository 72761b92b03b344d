/*
 * Backs a modal form that adds or edits one dictionary entry, either a customer tag or a payment
 * method, depending on the table kind passed in. The constructor copies fields from the existing
 * entry (null means a new one) and falls back to the first palette swatch when there is no color.
 * Changing Name re-raises ErrorText, CanSave and the Save command's can-execute state, so a
 * duplicate name disables saving. The commands only close the root dialog with a save, delete or
 * null parameter, and BuildResult assembles a fresh entry from the current form values.
 */
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrareRia.SelroNex.ViewModels
{
    // 字典条目新增 / 编辑对话框的 ViewModel:
    //   - 标题 / 字段 / 占位文字 / 色板 由条目类型决定;
    //   - 保存时产出通用的 <c>object</c>(CustomerTag 或 PaymentMethod)。
    internal sealed class DictEditDialogViewModel : BindableBase
    {
        private readonly DictTableViewModel.TableKind _kind;
        private readonly List<string> _existingNames;
        private readonly bool _isNew;
        private readonly string _id;
        private readonly int _sortOrder;

        private string _name;
        private string _remark;
        private string _color;
        private bool _isSpecial;
        private bool _isActive = true;

        public DictEditDialogViewModel(DictTableViewModel.TableKind kind, object existing,
            IEnumerable<string> existingNames)
        {
            _kind = kind;
            // A null sequence becomes empty, and null names are dropped, so the duplicate check
            // compares plain strings.
            _existingNames = (existingNames ?? Enumerable.Empty<string>()).Where(n => n != null).ToList();
            _isNew = existing == null;

            // Any other object leaves the id null, the sort order 0 and the field defaults, while
            // the kind alone still decides what BuildResult returns.
            switch (existing)
            {
                case CustomerTag t:
                    _id = t.TagId;
                    _name = t.Name;
                    _color = t.Color;
                    _remark = t.Remark;
                    _isSpecial = t.IsSpecial;
                    _isActive = t.IsActive;
                    _sortOrder = t.SortOrder;
                    break;
                case PaymentMethod m:
                    _id = m.MethodId;
                    _name = m.Name;
                    _color = m.Color;
                    _remark = m.Remark;
                    _isActive = m.IsActive;
                    _sortOrder = m.SortOrder;
                    break;
            }

            // Palette depends on the kind, so this must run after the kind has been assigned.
            if (string.IsNullOrWhiteSpace(_color))
                _color = Palette[0].Hex;

            // WPF re-queries CanSave only when RaiseCanExecuteChanged is called, which happens in
            // RefreshDerived.
            SaveCommand = new DelegateCommand(Save, () => CanSave);
            CancelCommand = new DelegateCommand(Cancel);
            DeleteCommand = new DelegateCommand(Delete);
        }

        // ---- 展示 / 绑定属性 ----

        /// <summary>true = 新增;false = 编辑已有条目。</summary>
        public bool IsNew => _isNew;

        /// <summary>已有条目的主键 ID(新增时为 null)。</summary>
        public string Id => _id;

        public int SortOrder => _sortOrder;

        /// <summary>条目名词:「标签」或「支付方式」;标题 / 占位文字用它拼接。</summary>
        public string ItemNoun => _kind == DictTableViewModel.TableKind.Tag ? "标签" : "支付方式";

        public string Title => (_isNew ? "添加" : "编辑") + ItemNoun;

        public string NamePlaceholder => _kind == DictTableViewModel.TableKind.Tag ? "标签名称" : "方式名称";

        /// <summary>是否显示「重要标签」开关 —— 仅标签有此概念。</summary>
        public bool ShowSpecial => _kind == DictTableViewModel.TableKind.Tag;

        /// <summary>
        /// Only existing tags can be deleted, and payment methods never offer deletion here.
        /// </summary>
        public bool CanDelete => !_isNew && _kind == DictTableViewModel.TableKind.Tag;

        public IList<DictTableViewModel.PaletteColor> Palette =>
            _kind == DictTableViewModel.TableKind.Tag ? DictTableViewModel.customerPalette : DictTableViewModel.paymentPalette;

        public string Name
        {
            get => _name;
            // SetProperty returns false for an unchanged value, so the refresh is skipped.
            set { if (SetProperty(ref _name, value)) RefreshDerived(); }
        }

        public string Remark { get => _remark; set => SetProperty(ref _remark, value); }

        public string Color { get => _color; set => SetProperty(ref _color, value); }

        public bool IsSpecial { get => _isSpecial; set => SetProperty(ref _isSpecial, value); }

        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

        /// <summary>校验提示:名称重复时显示,否则为空。</summary>
        public string ErrorText => HasDuplicate() ? "已存在同名" + ItemNoun : string.Empty;

        /// <summary>可否保存:名称非空且无重名。</summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(Name) && !HasDuplicate();

        /// <summary>
        /// The match is exact and case-sensitive against the trimmed input, for example " VIP "
        /// matches "VIP" but "vip" does not. A blank name never counts as a duplicate, because
        /// CanSave rejects it separately.
        /// </summary>
        private bool HasDuplicate()
        {
            var name = (Name ?? string.Empty).Trim();
            return name.Length > 0 && _existingNames.Any(n => n == name);
        }

        // ---- 命令 ----

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand DeleteCommand { get; }

        /// <summary>按本对话框表单当前内容构造出通用实例。</summary>
        public object BuildResult()
        {
            var name = (Name ?? string.Empty).Trim();
            // A whitespace-only remark is stored as null, while Color is copied as it is.
            var remark = string.IsNullOrWhiteSpace(Remark) ? null : Remark.Trim();

            if (_kind == DictTableViewModel.TableKind.Tag)
                return new CustomerTag
                {
                    TagId = Id,
                    Name = name,
                    Color = Color,
                    Remark = remark,
                    IsSpecial = IsSpecial,
                    IsActive = IsActive,
                    SortOrder = SortOrder
                };

            // A payment method has no IsSpecial flag, so that switch value is discarded.
            return new PaymentMethod
            {
                MethodId = Id,
                Name = name,
                Color = Color,
                Remark = remark,
                IsActive = IsActive,
                SortOrder = SortOrder
            };
        }

        // ---- 动作 ----

        private void RefreshDerived()
        {
            RaisePropertyChanged(nameof(ErrorText));
            RaisePropertyChanged(nameof(CanSave));
            // Without this call, the bound Save button would keep its old enabled state.
            SaveCommand?.RaiseCanExecuteChanged();
        }

        private void Save()
        {
            // Guards direct calls that bypass the command's can-execute check.
            if (!CanSave) return;
            DialogHostSafe.Close(DialogIds.SelroNexRootDialog, DictDialogBridge.SaveOkParameter);
        }

        /// <summary>
        /// The null result tells the caller that nothing was saved or deleted.
        /// </summary>
        private void Cancel() => DialogHostSafe.Close(DialogIds.SelroNexRootDialog, null);

        private void Delete()
        {
            if (!CanDelete) return;
            // The dialog closes immediately with the delete parameter and asks for no confirmation
            // of its own.
            DialogHostSafe.Close(DialogIds.SelroNexRootDialog, DictDialogBridge.SaveDeleteParameter);
        }
    }
}
