/*
 * Plain data item for one selectable namespace: key, display title, namespace and enabled flag.
 */
namespace Dialogs
{
    /// <summary>
    /// 可选命名空间的一项。
    /// </summary>
    internal sealed class NamespaceOption
    {
        public string Key { get; set; }

        public string Title { get; set; }

        public string NameSpace { get; set; }

        public bool IsEnabled { get; set; }
    }
}
