using DrareriaShared.UI.Models;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 标签选择器里的一项：客户标签、是否选中、能否切换、是否显示特殊标记。
    /// </summary>
    public class TagItem : BindableBase
    {
        private bool _isSelected;
        private bool _showSpecialBadge;

        public CustomerTag Tag { get; set; }

        /// <summary>
        /// TagId and IsSpecial read through Tag and raise no notice when Tag is replaced. A null
        /// Tag gives null and false.
        /// </summary>
        public string TagId => Tag?.TagId;

        public bool IsSpecial => Tag != null && Tag.IsSpecial;

        public bool CanToggle { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool ShowSpecialBadge
        {
            get => _showSpecialBadge;
            set => SetProperty(ref _showSpecialBadge, value);
        }
    }
}
