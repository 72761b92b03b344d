/*
 * Holds one order line's product, material, size and quantity for display in a summary list. Most
 * setters are plain field writes with no change notification, and only IsMarked and MarkGuid raise
 * PropertyChanged. The marked state combines a session flag with the stored MarkGuid. The display
 * properties prefer names, fall back to type or material code, and show a resource placeholder
 * text when both are blank.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using DrareriaShared.UI.Models;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 订单行汇总视图模型
    /// </summary>
    public class OrderLineSummary : ViewModelBase
    {
        #region 私有字段

        private int seqNo;
        private string lineId;
        private string productId;
        private string productName;
        private string productType;
        private string materialId;  
        private string materialName;
        private string material;
        private double? width;
        private double? height;
        /// <summary>
        /// Defaults: the unit is "mm" and the quantity is 1 until a caller assigns other values.
        /// </summary>
        private string unit ="mm";
        private int quantity =1;
        private bool isMarked = false;

        #endregion

        #region 构造函数

        public OrderLineSummary()
        {
        }

        #endregion

        #region 公共属性

        /// <summary>
        /// 序号
        /// </summary>
        public int SeqNo
        {
            get { return seqNo; }
            // Plain setters like this one raise no PropertyChanged, so a bound view shows a later
            // change only after it reads the property again.
            set { seqNo = value; }
        }

        /// <summary>
        /// 行ID
        /// </summary>
        public string LineId
        {
            get { return lineId; }
            set { lineId = value; }
        }

        /// <summary>
        /// 产品ID
        /// </summary>
        public string ProductId
        {
            get { return productId; }
            set { productId = value; }
        }

        /// <summary>
        /// 产品名称
        /// </summary>
        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }

        /// <summary>
        /// 产品类型
        /// </summary>
        public string ProductType
        {
            get { return productType; }
            set { productType = value; }
        }

        /// <summary>
        /// 材料ID
        /// </summary>
        public string MaterialId
        {
            get { return materialId; }
            set { materialId = value; }
        }

        /// <summary>
        /// 材料名称
        /// </summary>
        public string MaterialName
        {
            get { return materialName; }
            set { materialName = value; }
        }

        /// <summary>
        /// 材料
        /// </summary>
        public string Material
        {
            get { return material; }
            set { material = value; }
        }

        /// <summary>
        /// 宽度
        /// </summary>
        public double? Width
        {
            get { return width; }
            set { width = value; }
        }

        /// <summary>
        /// 高度
        /// </summary>
        public double? Height
        {
            get { return height; }
            set { height = value; }
        }

        /// <summary>
        /// 单位
        /// </summary>
        public string Unit
        {
            get { return unit; }
            set { unit = value; }
        }

        /// <summary>
        /// 文件数量
        /// </summary>
        public int Quantity
        {
            get { return quantity; }
            set { quantity = value; }
        }

        /// <summary>
        /// 是否标记：已有 MarkGuid 或本会话勾选即为已标记
        /// </summary>
        public bool IsMarked
        {
            // Reads true if the session flag is set or MarkGuid is non-empty, so setting IsMarked
            // to false still reads true while a GUID is stored.
            get { return isMarked || ! string.IsNullOrEmpty(MarkGuid) ; } 
            set
            {
                // The comparison is against the raw flag, not the combined getter, so setting true
                // while a GUID exists still sets the flag and raises a change.
                if (isMarked == value) return;
                isMarked = value;
                RaisePropertyChanged("IsMarked");
            }
        }

        /// <summary>
        /// 标记GUID：订单行存储的标记值；复原时清空。
        /// </summary>
        public string MarkGuid
        {
            get { return markGuid; }
            set
            {
                if (markGuid == value) return;
                markGuid = value;
                RaisePropertyChanged("MarkGuid");
                // IsMarked depends on MarkGuid, so its change is raised too.
                RaisePropertyChanged("IsMarked"); //非空标记值即已标记
            }
        }
        private string markGuid ;

        /// <summary>
        /// 标记复原：清标记GUID + 已标记位。
        /// </summary>
        public void ClearMark()
        {
            // The GUID is cleared before the flag, so the getter reads false only after both
            // steps.
            MarkGuid = null;
            IsMarked = false;
        }

        #endregion

        #region 显示属性

        /// <summary>
        /// 尺寸显示
        /// </summary>
        public string SizeDisplay => QuoteSize.Format(Width, Height, Unit);

        /// <summary>
        /// 数量显示
        /// </summary>
        public string QuantityDisplay => $"x {Quantity}";

        private string ProductOrName()
        {
            // A blank or whitespace ProductName falls back to ProductType, which may itself be
            // null.
            if (string.IsNullOrWhiteSpace(ProductName))
                return ProductType;
            return ProductName;
        }

        private string MaterialOrName()
        {
            if (string.IsNullOrWhiteSpace(MaterialName))
                return Material;
            return MaterialName;
        }

        /// <summary>（名称）为空时才提示项目未更新
        /// 产品显示
        /// </summary>
        public string ProductDisplay => string.IsNullOrWhiteSpace(ProductOrName()) ? ResourceStrings
           .OrderLineSummary_ProductDisplay_项目未更新: ProductOrName();

        /// <summary>
        /// 材料显示
        /// </summary>
        public string MaterialDisplay => string.IsNullOrWhiteSpace(MaterialOrName()) ? ResourceStrings
           .OrderLineSummary_ProductDisplay_项目未更新: MaterialOrName();

        /// <summary>
        /// 产品未配置（无 ProductName 且无 ProductType）
        /// </summary>
        public bool IsProductUnset =>  string.IsNullOrWhiteSpace(ProductOrName());

        /// <summary>
        /// 材料未配置（无 MaterialName 且无 Material）
        /// </summary>
        public bool IsMaterialUnset => string.IsNullOrWhiteSpace( MaterialOrName() ); 

        #endregion
    }
}
