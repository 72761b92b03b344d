// Stand-in for the Prism library (Prism.Core and Prism.Wpf), which no registry here serves: the XAML
// namespace that a host's markup uses for the region attached property.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsPrefix("http://prismlibrary.com/", "prism")]
