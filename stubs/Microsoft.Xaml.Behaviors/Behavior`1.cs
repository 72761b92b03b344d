// Stand-in for Microsoft.Xaml.Behaviors' Behavior<T>, which no registry here serves. It hands on to the
// same API in System.Windows.Interactivity (shipped in MvvmLightLibs): AssociatedObject, OnAttached and
// OnDetaching, and attaching through Interaction.Behaviors in XAML
// (xmlns:i="http://schemas.microsoft.com/expression/2010/interactivity").
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior<T> : System.Windows.Interactivity.Behavior<T> where T : DependencyObject
    {
    }
}
