namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>操作人筛选项：显示名与会员 id（null 表示全部）。</summary>
    public class OperatorOption
    {
        public string Name { get; set; }

        /// <summary>
        /// Null stands for the all-operators entry, never for a member id.
        /// </summary>
        public int? Value { get; set; }
    }
}
