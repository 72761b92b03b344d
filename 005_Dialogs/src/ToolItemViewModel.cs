/*
 * Holds the icon, title and namespace strings for one tool item; although it derives from
 * BindableBase, its setters assign fields directly without calling SetProperty.
 */
using Prism.Mvvm;

internal sealed class ToolItemViewModel : BindableBase
{
    private string _icon;
    private string _title;
    private string _nameSpace;

    public ToolItemViewModel()
    {
    }

    public string Icon
    {
        get { return _icon; }
        set { _icon = value; }
    }

    public string Title
    {
        get { return _title; }
        set { _title = value; }
    }

    public string NameSpace
    {
        get { return _nameSpace; }
        set { _nameSpace = value; }
    }
}
