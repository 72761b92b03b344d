// Stand-in for MaterialDesignThemes' ShadowDepth: the shadow levels the views set.
namespace MaterialDesignThemes.Wpf
{
    public enum ShadowDepth
    {
        Depth0
    }
}
