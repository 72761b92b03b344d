// Stand-in for MaterialDesignThemes' ShadowAssist: the ShadowDepth attached property, which Material
// Design templates read to draw a shadow. No such templates are here, so it only holds the value.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public static class ShadowAssist
    {
        public static readonly DependencyProperty ShadowDepthProperty = DependencyProperty.RegisterAttached(
            "ShadowDepth", typeof(ShadowDepth), typeof(ShadowAssist), new PropertyMetadata(ShadowDepth.Depth0));

        public static ShadowDepth GetShadowDepth(DependencyObject element) => (ShadowDepth)element.GetValue(ShadowDepthProperty);

        public static void SetShadowDepth(DependencyObject element, ShadowDepth value) => element.SetValue(ShadowDepthProperty, value);
    }
}
