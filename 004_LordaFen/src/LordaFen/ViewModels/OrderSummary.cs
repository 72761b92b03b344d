/*
 * Plain data holder for an order header plus its line summaries, with no change notification on
 * any property. Identity rests only on OrderNo, which drives both equality and hashing, and an
 * empty OrderNo marks a placeholder entry.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 订单汇总数据
    /// </summary>
    public class OrderSummary
    {
        #region 私有字段

        private string orderNo;
        private string orderName;
        private string customerName;
        private string productSummary;
        private decimal totalAmount;
        /// <summary>
        /// Not initialized, so Lines stays null until a caller assigns a list.
        /// </summary>
        private List<OrderLineSummary> lines;

        #endregion

        #region 构造函数

        public OrderSummary()
        {
        }

        #endregion

        #region 公共属性

        /// <summary>
        /// 订单号
        /// </summary>
        public string OrderNo
        {
            get { return orderNo; }
            set { orderNo = value; }
        }

        /// <summary>
        /// 订单名
        /// </summary>
        public string OrderName
        {
            get { return orderName; }
            set { orderName = value; }
        }

        /// <summary>
        /// 客户名
        /// </summary>
        public string CustomerName
        {
            get { return customerName; }
            set { customerName = value; }
        }

        /// <summary>
        /// 产品摘要
        /// </summary>
        public string ProductSummary
        {
            get { return productSummary; }
            set { productSummary = value; }
        }

        /// <summary>
        /// 总金额
        /// </summary>
        public decimal TotalAmount
        {
            get { return totalAmount; }
            set { totalAmount = value; }
        }

        /// <summary>
        /// True for both null and empty order numbers.
        /// </summary>
        public bool IsPlaceholder => string.IsNullOrEmpty(OrderNo);

        /// <summary>
        /// 订单行列表
        /// </summary>
        public List<OrderLineSummary> Lines
        {
            get { return lines; }
            set { lines = value; }
        }

        public override bool Equals(object obj)
        {
            // Only OrderNo is compared, so summaries with the same number but different names or
            // amounts are equal, and two with null OrderNo are equal as well.
            return obj is OrderSummary s && OrderNo == s.OrderNo; //按单号判等
        }

        public override int GetHashCode()
        {
            // Matches Equals: a null OrderNo hashes to 0, and equal numbers give equal hashes.
            return OrderNo?.GetHashCode() ?? 0;
        }

        #endregion
    }
}
