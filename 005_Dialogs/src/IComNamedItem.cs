/// <summary>
/// CorelDRAW's automation application as the preview drives it: shown, a document opened by path
/// (null when it can't be opened), and the window it belongs to.
/// </summary>
internal interface IComNamedItem
{
    bool IsVisible { get; set; }

    object Lookup(string path, int options);

    object Parent { get; }
}
