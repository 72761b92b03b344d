using LordaFen.Utils.Naming;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 内置变量选择列表的一项：已在当前模板中使用的变量不可再选。
    /// </summary>
    public sealed class BuiltinFieldOptionViewModel
    {
        public BuiltinFieldOptionViewModel(NamingBuiltinKind kind, string label, string detail, bool isUsed)
        {
            Kind = kind;
            Label = label;
            Detail = detail;
            IsUsed = isUsed;
        }

        public NamingBuiltinKind Kind { get; }
        public string Label { get; }
        public string Detail { get; }
        public bool IsUsed { get; }
        /// <summary>
        /// Derived from IsUsed on every read, so a variable already used in the template can never
        /// be selected, and the two values always disagree.
        /// </summary>
        public bool CanSelect { get { return !IsUsed; } }
    }
}
