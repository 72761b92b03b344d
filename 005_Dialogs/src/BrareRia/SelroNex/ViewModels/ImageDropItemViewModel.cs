/*
 * Turns one picked file's record into an editable order row. The constructor fixes the read-only
 * file facts: path, name, bytes, pixels, DPI and recognition tier. Product, material, width,
 * height and quantity stay as editable text bound to the dialog, and their setters raise
 * notifications for the display strings built from them. TryBuildOrderLine validates the current
 * inputs and produces one OrderLineModel; the dialog view model calls it for each row and gathers
 * the results. FormatByteSize is also used by the dialog for its total size.
 */
using DrareriaInterface;
using DrareriaShared.UI.Models;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Globalization;

namespace BrareRia.SelroNex.ViewModels
{
    // 多选图片下单弹窗中的单张图片预览和商品上下文输入视图模型，负责文件行展示与增删改。
    internal sealed class ImageDropItemViewModel : BindableBase
    {
        private string _productName;
        private string _widthText;
        private string _heightText;
        private string _quantityText;
        private string _sizeUnit;
        private string _materialName = string.Empty;

        // 初始化单张图片预览项并写入文件行标识与元信息。
        internal ImageDropItemViewModel(SearchCriteria file)
        {
            // Fields are mapped by assignment: Title becomes SourcePath, Subtitle becomes FileName
            // (null becomes empty), and Id becomes the byte count.
            SourcePath = file.Title;
            FileName = file.Subtitle ?? string.Empty;
            FileSizeBytes = file.Id;
            // Pixel text is built only when LowerLimit is positive; otherwise it stays empty and
            // PixelDisplayText falls back to a dash.
            PixelText = file.LowerLimit > 0 ? $"{file.ResolveFirstValue()}×{file.ResolveSecondValue()} px" : string.Empty;
            // DPI text needs both MinPrice and MaxPrice; if either is missing, the placeholder
            // "DPI —" is shown.
            DpiDisplayText = file.MinPrice.HasValue && file.MaxPrice.HasValue
                ? $"DPI {file.MinPrice.Value}×{file.MaxPrice.Value}"
                : "DPI —";
            // Kind is used only when IncludeArchived is set; otherwise the tier defaults to
            // SignUnit. Comparisons use the enum's interpolated name, which is the same string
            // RecognitionHint matches with nameof, so any unmatched Kind ends in the else branch.
            string tier = file.IncludeArchived ? file.Kind : $"{eumCategoryTier.SignUnit}";
            if (tier== $"{eumCategoryTier.PricingUnit}")
            {
                RecognitionTier = $"{eumCategoryTier.PricingUnit}";// 后端建议唯一命中精确计价品种节点
                RecognitionLabel = "精确推荐";
            }
            else if (tier == $"{eumCategoryTier.PurchaseUnit}")
            {
                RecognitionTier = $"{eumCategoryTier.PurchaseUnit}";// 后端建议收缩到同一含税单价的最长采购单元前缀，仍需确认计价变量
                RecognitionLabel = "模糊推荐";
            }
            else if(tier==$"{eumCategoryTier.FineTier1}")
            {
                RecognitionTier = $"{eumCategoryTier.FineTier1}";// 后端建议在细分类内仍需选择计价品种
                RecognitionLabel = "精细识别";
            }
            else if (tier == $"{eumCategoryTier.FirstUnit}")
            {
                RecognitionTier = $"{eumCategoryTier.FirstUnit}";// 后端建议的匹配强度区分，决定底卡提示色彩
                // FirstUnit and the default case share the same label; they differ only in
                // RecognitionTier, which RecognitionHint maps to different texts.
                RecognitionLabel = "您有7次免费识别次数可用";
            }
            else
            {
                RecognitionTier = $"{eumCategoryTier.SignUnit}";// 后端建议的匹配强度区分，决定底卡提示色彩
                RecognitionLabel = "您有7次免费识别次数可用";
            }

            // 回填当前文件建议的产品、支持材质与尺寸单位初值。
            ProductName = file.Keyword ?? string.Empty;
            ProductId = file.Tag;
            MaterialName = file.Author ?? string.Empty;
            MaterialId = file.Editor;
            // SizeUnit must be set before the width and height lines, because FormatMmToUnitValue
            // reads it; a null or empty Locale defaults to mm.
            SizeUnit = string.IsNullOrEmpty(file.Locale) ? "mm" : file.Locale;
            // Latitude and Longitude are passed in as millimetre values and converted to the row's
            // unit; a missing value leaves the field empty.
            WidthText = file.Latitude.HasValue ? FormatMmToUnitValue(file.Latitude.Value) : string.Empty;
            HeightText = file.Longitude.HasValue ? FormatMmToUnitValue(file.Longitude.Value) : string.Empty;
            // A Version of 0 or below becomes 1, so the row starts with quantity "1" in that case.
            QuantityText = (file.Version <= 0 ? 1 : file.Version).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// It is written only in the constructor, and its setter raises no change notification, so
        /// SuggestedSizeText and the order line use the unit set at creation.
        /// </summary>
        public string SizeUnit
        {
            get => _sizeUnit;
            private set => _sizeUnit = value;
        }

        // 返回当前文件在本机的真实路径，供缩略图解码与外部复核使用。
        public string SourcePath { get; }

        // 返回当前文件的真实文件名，供确认弹窗稳定展示与左侧删除按钮使用。
        public string FileName { get; }

        // 返回当前文件的字节数。
        public long FileSizeBytes { get; }

        // 返回当前文件是否超过原图上传的单文件上限（与 MaxSizeLabel 的 20MB 一致）。
        public bool ExceedsMaxSize => FileSizeBytes > 20L * 1024 * 1024;

        // 返回当前文件的像素尺寸文本。
        public string PixelText { get; }

        // 返回当前文件 DPI 信息的展示文案。
        public string DpiDisplayText { get; }

        // 返回当前文件在弹窗里的实际像素展示文案；缺失时退回轻量占位。
        public string PixelDisplayText => string.IsNullOrEmpty(PixelText) ? "—" : PixelText;

        // 返回当前文件命中的商品识别标记。
        public string RecognitionTier { get; }

        // 返回当前文件识别标记的用户侧短标记。
        public string RecognitionLabel { get; }

        // 保存当前文件绑定的产品 ID。
        public string ProductId { get; private set; }

        // 保存当前文件绑定的支持材质 ID。
        public string MaterialId { get; private set; }

        // 返回产品选择入口的展示名称，空值时沿用“未选择”占位文案。
        public string ProductDisplayName => string.IsNullOrWhiteSpace(ProductName) ? "未选择" : ProductName;

        // 返回当前是否未选择产品。
        public bool IsProductUnset => string.IsNullOrWhiteSpace(ProductName);

        // 返回支持材质是否已填写。
        public bool HasMaterial => !string.IsNullOrWhiteSpace(MaterialName);

        // 返回支持材质行的信息前缀，让它与产品行保持风格一致。
        public string MaterialDisplayName => HasMaterial ? "支持材质 " + MaterialName : string.Empty;

        // 返回产品信息的悬停提示文案。
        public string ProductToolTip
        {
            get
            {
                List<string> lines = new List<string>();
                // The first and last lines both depend on IsProductUnset, which is why ProductName
                // and MaterialName changes re-announce this tooltip.
                lines.Add(IsProductUnset ? "产品 — 未选择" : "产品 " + ProductName);
                if (HasMaterial)
                {
                    lines.Add("支持材质 " + MaterialName);
                }
                lines.Add("文件 " + FileName);
                lines.Add(IsProductUnset ? "下单前需选定产品并补尺寸" : "尺寸 宽 × 高");
                // Example: product A, material B and file x.png give four lines joined by \n: 产品
                // A, 支持材质 B, 文件 x.png, 尺寸 宽 × 高.
                return string.Join("\n", lines);
            }
        }

        // 返回缩略图来源，即当前文件的本机路径。
        public string ThumbnailSource => SourcePath;

        // 返回当前文件字节数的文本展示。
        public string FileSizeText => FormatByteSize(FileSizeBytes);

        // 返回当前文件识别等级的说明文案。
        public string RecognitionHint
        {
            get
            {
                // The keys are enum names taken with nameof, matching the interpolated strings the
                // constructor stores; SignUnit and any other value get the default text.
                switch (RecognitionTier)
                {
                    case nameof(eumCategoryTier.PricingUnit):
                        return "已有计价品种，您可直接确认下单";
                    case nameof(eumCategoryTier.PurchaseUnit):
                        return "已定位采购单位，您仍需确认计价变量";
                    case nameof(eumCategoryTier.FineTier1):
                        return "已定位细分类，您仍需确认计价品种";
                    case nameof(eumCategoryTier.FirstUnit):
                        return "已定位一级分类，您仍需确认细分类与计价品种";
                    default:
                        return "判定后语义待定";
                }
            }
        }

        // 返回当前宽高输入的尺寸展示文案，尺寸缺失时显示「无建议尺寸」。
        public string SuggestedSizeText
        {
            get
            {
                string w = (WidthText ?? string.Empty).Trim();
                string h = (HeightText ?? string.Empty).Trim();
                // Both blank means there is no suggestion; exactly one blank is shown as invalid,
                // which mirrors the both-or-neither rule in TryBuildOrderLine.
                if (w.Length == 0 && h.Length == 0)
                {
                    return "无建议尺寸";
                }

                if (w.Length == 0 || h.Length == 0)
                {
                    return "建议尺寸无效";
                }

                // Example: "100", "200" and unit mm give "100 x 200 mm". The text is trimmed but
                // not parsed, so non-numeric input is still shown as typed.
                return w + " x " + h + " " + SizeUnit;
            }
        }

        // 维护当前文件准备创建的产品名称；为空表示“不指定”。
        public string ProductName
        {
            get => _productName;
            set
            {
                // Null is stored as empty; when the value is unchanged, SetProperty returns false
                // and the dependent notifications are skipped.
                if (!SetProperty(ref _productName, value ?? string.Empty))
                {
                    return;
                }

                RaisePropertyChanged(nameof(IsProductUnset));
                RaisePropertyChanged(nameof(ProductDisplayName));
                RaisePropertyChanged(nameof(ProductToolTip));
            }
        }

        // 维护当前文件支持材质的输入值。
        public string MaterialName
        {
            get => _materialName;
            set
            {
                // Same pattern as ProductName: null becomes empty, and the material display and
                // tooltip refresh only on a real change.
                if (!SetProperty(ref _materialName, value ?? string.Empty))
                {
                    return;
                }

                RaisePropertyChanged(nameof(HasMaterial));
                RaisePropertyChanged(nameof(MaterialDisplayName));
                RaisePropertyChanged(nameof(ProductToolTip));
            }
        }

        // 维护当前文件宽度的输入值，与各尺寸编辑器同名绑定。
        public string WidthText
        {
            get => _widthText;
            set
            {
                // Only the size summary depends on the width here; the text is parsed later, in
                // TryBuildOrderLine.
                if (SetProperty(ref _widthText, value))
                {
                    RaisePropertyChanged(nameof(SuggestedSizeText));
                }
            }
        }

        // 维护当前文件高度的输入值，与各尺寸编辑器同名绑定。
        public string HeightText
        {
            get => _heightText;
            set
            {
                if (SetProperty(ref _heightText, value))
                {
                    RaisePropertyChanged(nameof(SuggestedSizeText));
                }
            }
        }

        // 维护当前文件数量的输入值，与数量编辑器同名绑定。
        public string QuantityText
        {
            get => _quantityText;
            set => SetProperty(ref _quantityText, value);
        }

        // 校验当前图片行的商品上下文输入并组装通用明细。
        internal bool TryBuildOrderLine(out OrderLineModel draft, out string error)
        {
            draft = null;
            error = null;

            // The trimmed product name fills both ProductName and ProductType in the line, while
            // MaterialName is passed as stored.
            string product = (ProductName ?? string.Empty).Trim();
            string width = (WidthText ?? string.Empty).Trim();
            string height = (HeightText ?? string.Empty).Trim();

            // 尺寸支持不填写，保留空值。
            double? resolvedWidth = null;
            double? resolvedHeight = null;
            // Sizes are optional, but only as a pair: both blank gives a null width and height,
            // and exactly one blank is an error.
            if (width.Length > 0 || height.Length > 0)
            {
                if (width.Length == 0 || height.Length == 0)
                {
                    error = "宽高需同时填写或同时留空";
                    return false;
                }

                // Parsing uses the invariant culture, so "12.5" is accepted while "12,5" fails;
                // zero and negative values are rejected as well.
                if (!double.TryParse(width, NumberStyles.Float, CultureInfo.InvariantCulture, out double w) || w <= 0)
                {
                    error = "宽度请填写大于 0 的数值";
                    return false;
                }

                if (!double.TryParse(height, NumberStyles.Float, CultureInfo.InvariantCulture, out double h) || h <= 0)
                {
                    error = "高度请填写大于 0 的数值";
                    return false;
                }

                resolvedWidth = w;
                resolvedHeight = h;
            }

            // 数量无效时默认一张，避免下单无法提交。
            int quantity;
            // A blank, non-integer, zero or negative quantity becomes 1; for example "abc" and "0"
            // both give 1, so quantity never makes the row fail.
            if (!int.TryParse((QuantityText ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out quantity) || quantity <= 0)
            {
                quantity = 1;
            }

            // 组装通用明细，产品/材质 ID 沿用当前绑定。
            draft = new OrderLineModel
            {
                LineId = null,
                SeqNo = 0,
                ProductId = ProductId,
                ProductName = product,
                ProductType = product,
                MaterialId = MaterialId,
                MaterialName = MaterialName,
                Width = resolvedWidth,
                Height = resolvedHeight,
                Unit = SizeUnit,
                Quantity = quantity,
                PriceSource = PriceSource.None,
                Status = "待填写",
                ImagePath = SourcePath
            };
            return true;
        }

        // 按当前尺寸单位把毫米值换算成可编辑文本。
        private string FormatMmToUnitValue(double mmValue)
        {
            // The converted value is shown with at most two decimals, so 10.0 becomes "10" and
            // 12.5 stays "12.5".
            return DrareriaImageMetadata.FromMm(mmValue, SizeUnit).ToString(@"0.##", CultureInfo.InvariantCulture);
        }
        // 把字节数格式化成易读文本。
        internal static string FormatByteSize(long sizeBytes)
        {
            // Zero or negative sizes show a dash instead of "0KB".
            if (sizeBytes <= 0)
            {
                return "—";
            }

            // Example: 1,048,576 bytes give "1MB", 1,536 bytes give "1.5KB", and 500 bytes round
            // to "0.5KB".
            if (sizeBytes >= 1024 * 1024)
            {
                return (sizeBytes / 1024.0 / 1024.0).ToString(@"0.#", CultureInfo.InvariantCulture) + "MB";
            }

            return (sizeBytes / 1024.0).ToString(@"0.#", CultureInfo.InvariantCulture) + "KB";
        }

    }

}
