using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[DebuggerNonUserCode]
internal sealed class ResourceStrings
{
    private static ResourceManager _resourceManager;
    private static CultureInfo _resourceCulture;

    internal ResourceStrings()
    {
    }

    internal static ResourceManager GetResourceManager()
    {
        if (_resourceManager == null)
        {
            _resourceManager = new ResourceManager(StringTable.bgg(-533170176), typeof(ResourceStrings).Assembly);
        }

        return _resourceManager;
    }

    internal static string OrderLineSummary_ProductDisplay_项目未更新
    {
        get { return GetResourceManager().GetString("OrderLineSummary_ProductDisplay_项目未更新", _resourceCulture); }
    }

    internal static CultureInfo GetCulture()
    {
        return _resourceCulture;
    }

    internal static void SetCulture(CultureInfo culture)
    {
        _resourceCulture = culture;
    }
}
