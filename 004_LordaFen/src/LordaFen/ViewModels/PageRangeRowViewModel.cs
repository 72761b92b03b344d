/*
 * Holds display data for one page row in the page-range dialog. Index, name, size text,
 * object-count text and the current-page flag are fixed at construction. IsSelected is the only
 * property that changes later and raises a change notice; the dialog rewrites it whenever the
 * range or mode changes.
 */
using GalaSoft.MvvmLight;
using System;
using System.Globalization;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 单页行 ViewModel：页码 / 名称 / 尺寸 / 选中 / 当前页 五个字段。
    /// </summary>
    public sealed class PageRangeRowViewModel : GalaSoft.MvvmLight.ObservableObject
    {
        private int _index;
        private string _name;
        private string _sizeText;
        private string _objectCountText;
        private bool _isCurrent;
        private bool _isSelected;

        public PageRangeRowViewModel(int index, string name, string sizeText, int objectCount, bool isCurrent)
        {
            Index = index;
            // A null or whitespace name falls back to a generated label. Example: index 3 with a
            // blank name becomes "Page 3".
            Name = string.IsNullOrWhiteSpace(name) ? "Page " + index.ToString() : name;
            SizeText = sizeText ?? string.Empty;
            // Example: an objectCount of 12 gives "12 个对象".
            ObjectCountText = objectCount.ToString() + " 个对象";
            IsCurrent = isCurrent;
        }

        /// <summary>
        /// 1-based 页码。
        /// </summary>
        public int Index
        {
            get { return _index; }
            private set { _index = value; }
        }

        /// <summary>
        /// 列表中显示的"页码"文本（与 <see cref="Index"/> 一致）。保留是为了让 View 上不必为这件事写额外 StringFormat。
        /// </summary>
        public string IndexText
        {
            // Computed from the backing field each time with the invariant culture, so it always
            // matches Index.
            get { return _index.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// 页名称；用户未命名时退化为 "Page {Index}"。
        /// </summary>
        public string Name
        {
            get { return _name; }
            private set { _name = value; }
        }

        /// <summary>
        /// 页尺寸，已格式化成 "210 × 297 mm"。
        /// </summary>
        public string SizeText
        {
            get { return _sizeText; }
            private set { _sizeText = value; }
        }

        /// <summary>
        /// 当页对象计数文本（"12 个对象"）。
        /// </summary>
        public string ObjectCountText
        {
            get { return _objectCountText; }
            private set { _objectCountText = value; }
        }

        public bool IsCurrent
        {
            get { return _isCurrent; }
            private set { _isCurrent = value; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // The dialog rewrites every row on each refresh, so unchanged values return here
                // without raising a notice.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }
    }
}
