// Stand-in for Prism's Prism.Regions.RegionManager: the RegionName attached property that a XAML host
// declares (prism:RegionManager.RegionName="PrimaryRegion" on a ContentControl), the regions made from
// it, and the views that navigation creates by name.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Prism.Regions
{
    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        // Every region manager sees the same regions: the ones the loaded windows declare.
        private static readonly RegionCollection SharedRegions = new RegionCollection();
        private static readonly Dictionary<string, Func<object>> ViewFactories = new Dictionary<string, Func<object>>();

        public IRegionCollection Regions => SharedRegions;

        public static string GetRegionName(DependencyObject regionTarget) => (string)regionTarget.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject regionTarget, string regionName) => regionTarget.SetValue(RegionNameProperty, regionName);

        /// <summary>
        /// Names how the view for a navigation target is made (with its view model). A target with no
        /// factory is made from the view type of that name, short or full, with its parameterless constructor.
        /// </summary>
        public static void RegisterForNavigation(string name, Func<object> createView)
        {
            ViewFactories[name] = createView;
        }

        internal static object CreateView(string target)
        {
            if (ViewFactories.TryGetValue(target, out Func<object> createView))
            {
                return createView();
            }
            Type viewType = FindViewType(target);
            if (viewType == null)
            {
                throw new InvalidOperationException("No view is registered or found for the navigation target '" + target + "'.");
            }
            return Activator.CreateInstance(viewType);
        }

        internal static bool IsViewFor(object view, string target)
        {
            Type type = view.GetType();
            return type.Name == target || type.FullName == target;
        }

        private static Type FindViewType(string target)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                Type type = assembly.GetType(target, false);
                if (type != null)
                {
                    return type;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException ex)
                {
                    types = ex.Types;
                }
                foreach (Type candidate in types)
                {
                    if (candidate != null && candidate.Name == target && typeof(FrameworkElement).IsAssignableFrom(candidate) && !candidate.IsAbstract)
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string name = e.NewValue as string;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if (!(d is ContentControl host))
            {
                throw new NotSupportedException("A region is hosted by a ContentControl.");
            }
            SharedRegions.Set(new Region(name, host));
        }
    }
}
