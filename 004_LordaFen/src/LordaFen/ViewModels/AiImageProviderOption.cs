/*
 * Represents one selectable channel entry: a fixed key and display name, plus an IsSelected flag
 * that raises a change notification only when the value actually changes.
 */
using GalaSoft.MvvmLight;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// AI生图视图显示的通道选项
    /// </summary>
    public sealed class AiImageProviderOption : ViewModelBase
    {
        /// <summary>
        /// Starts false; nothing in this class sets it except the IsSelected setter.
        /// </summary>
        private bool _isSelected;

        public AiImageProviderOption(string key, string name)
        {
            // Both values are set once here and are exposed read-only afterwards.
            _key = key;
            _name = name;
        }

        private readonly string _key;
        private readonly string _name;

        /// <summary>
        /// 提供商键值（用于区分具体通道）
        /// </summary>
        public string Key => _key;

        /// <summary>
        /// 显示名称
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the current value returns early, so no redundant notification reaches
                // the view.
                if (_isSelected == value) return;
                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }
    }
}
