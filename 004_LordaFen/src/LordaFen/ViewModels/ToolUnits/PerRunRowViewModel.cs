/*
 * Holds one editable field of a template for a single run: a fixed id, label, kind flags and
 * option list, plus a Value that is either typed by hand or taken from a linked product or
 * material. The kind flags are set once in the constructor and decide which link methods take
 * effect. SetProduct, SetMaterial and ClearLink change the link and Value together.
 * RefreshProductLink and RefreshMaterialLink re-find an existing link after the product or
 * material list reloads. RefreshLinkedBindings and the notifying setters tell bound views to
 * re-read the derived properties.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DrareriaShared.UI.Models;
using GalaSoft.MvvmLight;

namespace LordaFen.ViewModels.ToolUnits
{
    /// <summary>
    /// 单次出图的模板字段行：片段标识、标签、取值与候选项，可关联商品或物料。
    /// </summary>
    public sealed class PerRunRowViewModel : ObservableObject
    {
        private string _segmentId;
        private string _label;
        private bool _isInfo;
        private bool _isProduct;
        private bool _isMaterial;
        private string _value;
        private IList<string> _options;
        private Product _linkedProduct;
        private Material _linkedMaterial;
        private string _placeholderText = string.Empty;

        /// <summary>
        /// The value is written straight to the field, so no notification is raised, and a null
        /// value stays null until set through Value, whose setter turns null into an empty string.
        /// Null options become an empty list, so HasOptions is false and never hits a null.
        /// </summary>
        public PerRunRowViewModel(string segmentId, string label, string value, IList<string> options,
            bool isInfo = false, bool isProduct = false, bool isMaterial = false)
        {
            SegmentId = segmentId;
            Label = label;
            _value = value;
            Options = options ?? new List<string>();
            IsInfo = isInfo;
            IsProduct = isProduct;
            IsMaterial = isMaterial;
        }

        public string SegmentId
        {
            get { return _segmentId; }
            private set { _segmentId = value; }
        }

        public string Label
        {
            get { return _label; }
            private set { _label = value; }
        }

        public bool IsInfo
        {
            get { return _isInfo; }
            private set { _isInfo = value; }
        }

        /// <summary>商品行标记。</summary>
        public bool IsProduct
        {
            get { return _isProduct; }
            private set { _isProduct = value; }
        }

        /// <summary>物料行标记。</summary>
        public bool IsMaterial
        {
            get { return _isMaterial; }
            private set { _isMaterial = value; }
        }

        public IList<string> Options
        {
            get { return _options; }
            private set { _options = value; }
        }

        public bool HasOptions
        {
            get { return Options != null && Options.Count > 0; }
        }

        /// <summary>占位文本（null 记为空串）。</summary>
        public string PlaceholderText
        {
            get { return _placeholderText; }
            private set
            {
                // The comparison runs before null is turned into empty, so setting null while the
                // text is already empty still passes and raises both notifications.
                if (_placeholderText == value)
                {
                    return;
                }
                _placeholderText = value ?? string.Empty;
                RaisePropertyChanged(StringTable.bgg(-533082011));
                RaisePropertyChanged(StringTable.bgg(-533082017));
            }
        }

        /// <summary>是否有非空占位文本。</summary>
        public bool HasPlaceholder
        {
            get { return !string.IsNullOrEmpty(_placeholderText); }
        }

        /// <summary>是否已关联商品或物料。</summary>
        public bool HasLinked
        {
            get
            {
                // Products are checked first, so on a row with both flags only the product link
                // counts. A row with neither flag is never linked, so IsCustomInput is always true
                // for it.
                if (IsProduct)
                {
                    return _linkedProduct != null;
                }
                if (IsMaterial)
                {
                    return _linkedMaterial != null;
                }
                return false;
            }
        }

        /// <summary>未关联时为手填输入。</summary>
        public bool IsCustomInput
        {
            get { return !HasLinked; }
        }

        /// <summary>已关联实体的名称（未关联为空串）。</summary>
        public string LinkedName
        {
            get
            {
                // Uses the same product-first order as HasLinked, so the name always matches the
                // link that HasLinked reports.
                if (IsProduct)
                {
                    if (_linkedProduct != null)
                    {
                        return _linkedProduct.Name;
                    }
                    return string.Empty;
                }
                if (IsMaterial)
                {
                    if (_linkedMaterial != null)
                    {
                        return _linkedMaterial.Name;
                    }
                    return string.Empty;
                }
                return string.Empty;
            }
        }

        /// <summary>选取按钮文案。</summary>
        public string PickerButtonText
        {
            get
            {
                if (IsProduct)
                {
                    return StringTable.bgg(-533082062);
                }
                if (IsMaterial)
                {
                    return StringTable.bgg(-533082077);
                }
                return string.Empty;
            }
        }

        /// <summary>设置关联商品，并以其名称作为取值。</summary>
        public void SetProduct(Product product)
        {
            // Ignored on rows that are not product rows. A null product removes the link and
            // empties Value. Value raises its own notification, while RefreshLinkedBindings
            // refreshes the derived link properties.
            if (!IsProduct)
            {
                return;
            }
            _linkedProduct = product;
            Value = product == null ? string.Empty : product.Name;
            RefreshLinkedBindings();
        }

        /// <summary>设置关联物料，并以其名称作为取值。</summary>
        public void SetMaterial(Material material)
        {
            if (!IsMaterial)
            {
                return;
            }
            _linkedMaterial = material;
            Value = material == null ? string.Empty : material.Name;
            RefreshLinkedBindings();
        }

        /// <summary>清除关联并清空取值。</summary>
        public void ClearLink()
        {
            // Clears whichever kinds this row has. Value is emptied even on a row with neither
            // flag.
            if (IsProduct)
            {
                _linkedProduct = null;
            }
            if (IsMaterial)
            {
                _linkedMaterial = null;
            }
            Value = string.Empty;
            RefreshLinkedBindings();
        }

        /// <summary>商品列表刷新后按 ProductId、其次按名称重新关联；找不到则解除关联。</summary>
        public void RefreshProductLink(IEnumerable<Product> products)
        {
            // Does nothing, and leaves the current link as it is, when the row is not a product
            // row, has no link, or the list is null.
            if (!IsProduct || _linkedProduct == null || products == null)
            {
                return;
            }
            // The old id and name are captured first because the name is needed later to decide
            // whether Value should be rewritten.
            string oldId = _linkedProduct.ProductId;
            string oldName = _linkedProduct.Name;
            Product matched = null;
            // The id pass compares ordinally with ==, and skips null entries. An empty old id
            // skips straight to the name pass.
            if (!string.IsNullOrEmpty(oldId))
            {
                foreach (Product p in products)
                {
                    if (p != null && p.ProductId == oldId)
                    {
                        matched = p;
                        break;
                    }
                }
            }
            // Matching by name runs only when the id pass found nothing. The first ordinal match
            // wins, so among duplicate names the earliest in the list is chosen.
            if (matched == null && !string.IsNullOrEmpty(oldName))
            {
                foreach (Product p in products)
                {
                    if (p != null && string.Equals(p.Name, oldName, StringComparison.Ordinal))
                    {
                        matched = p;
                        break;
                    }
                }
            }
            // With no match the link is dropped but Value is kept, so the row becomes custom input
            // still showing the old text.
            if (matched == null)
            {
                _linkedProduct = null;
                RefreshLinkedBindings();
                return;
            }
            _linkedProduct = matched;
            // Value is rewritten only while it still equals the old name. Example: a row linked to
            // "Tea" with id p1 reloads with p1 renamed "Green Tea", so Value becomes "Green Tea";
            // if the user had edited Value to "Tea 2", it stays.
            if (string.Equals(Value, oldName, StringComparison.Ordinal))
            {
                Value = matched.Name;
            }
            RefreshLinkedBindings();
        }

        /// <summary>物料列表刷新后按 MaterialId、其次按名称重新关联；找不到则解除关联。</summary>
        public void RefreshMaterialLink(IEnumerable<Material> materials)
        {
            // Follows the same steps as RefreshProductLink: match by id, then by name, and drop
            // the link when neither matches.
            if (!IsMaterial || _linkedMaterial == null || materials == null)
            {
                return;
            }
            string oldId = _linkedMaterial.MaterialId;
            string oldName = _linkedMaterial.Name;
            Material matched = null;
            if (!string.IsNullOrEmpty(oldId))
            {
                foreach (Material m in materials)
                {
                    if (m != null && m.MaterialId == oldId)
                    {
                        matched = m;
                        break;
                    }
                }
            }
            if (matched == null && !string.IsNullOrEmpty(oldName))
            {
                foreach (Material m in materials)
                {
                    if (m != null && string.Equals(m.Name, oldName, StringComparison.Ordinal))
                    {
                        matched = m;
                        break;
                    }
                }
            }
            if (matched == null)
            {
                _linkedMaterial = null;
                RefreshLinkedBindings();
                return;
            }
            _linkedMaterial = matched;
            if (string.Equals(Value, oldName, StringComparison.Ordinal))
            {
                Value = matched.Name;
            }
            RefreshLinkedBindings();
        }

        /// <summary>更新候选项与占位文本。</summary>
        public void UpdateCatalog(IList<string> options, string placeholder)
        {
            // Options are replaced and two notifications are always raised. The placeholder then
            // notifies only if its text changed.
            Options = options ?? new List<string>();
            RaisePropertyChanged(StringTable.bgg(-533109271));
            RaisePropertyChanged(StringTable.bgg(-533109285));
            PlaceholderText = placeholder;
        }

        public string Value
        {
            get { return _value; }
            set
            {
                // Null is turned into empty before the comparison, so assigning null to an empty
                // value raises nothing.
                string v = value ?? string.Empty;
                if (_value == v)
                {
                    return;
                }
                _value = v;
                RaisePropertyChanged(StringTable.bgg(-533109251));
            }
        }

        private void RefreshLinkedBindings()
        {
            // Called after every change to a link, so these derived properties never show a stale
            // link state.
            RaisePropertyChanged(StringTable.bgg(-533082068));
            RaisePropertyChanged(StringTable.bgg(-533082084));
            RaisePropertyChanged(StringTable.bgg(-533081872));
        }
    }
}
