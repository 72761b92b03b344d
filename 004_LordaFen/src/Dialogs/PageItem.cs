/*
 * Bindable item for a pagination strip; a null PageNumber marks a placeholder entry.
 */
namespace Dialogs
{
    /// <summary>
    /// 分页条中的一项；PageNumber 为空时表示没有页码的占位项。
    /// </summary>
    internal sealed class PageItem
    {
        public int? PageNumber { get; set; }

        public string PageNumberText
        {
            get
            {
                // PageNumber 3 gives "3". A null PageNumber gives null text, and HasNoPage is then
                // true.
                int? number = PageNumber;
                if (!number.HasValue)
                    return null;
                return number.GetValueOrDefault().ToString();
            }
        }

        public bool IsCurrent { get; set; }

        public bool HasNoPage
        {
            get { return !PageNumber.HasValue; }
        }
    }
}
