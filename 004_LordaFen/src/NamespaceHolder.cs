/// <summary>
/// Holds one namespace string set at construction and exposes it read-only.
/// </summary>
internal sealed class NamespaceHolder
{
    private readonly string nameSpace;

    public NamespaceHolder(string nameSpace)
    {
        this.nameSpace = nameSpace;
    }

    public string NameSpace => nameSpace;
}
