using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.CSharp.RuntimeBinder;
using LiveCharts.Wpf;
using RuntimeBinder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace Dialogs
{
    public sealed partial class ChartPanelView : UserControl
    {
        public ChartPanelView()
        {
            this.InitializeComponent();
        }

        private void OnItemMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The legend item's members are read under looked-up names; an item that lacks them is
            // left as it is.
            try
            {
                ToggleItemVisibility(sender);
            }
            catch (RuntimeBinderException)
            {
            }
        }

        private void ToggleItemVisibility(object sender)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element?.DataContext == null)
            {
                return;
            }
            object context = element.DataContext;

            if (CallSiteCache.IsTrueSite == null)
            {
                CallSiteCache.IsTrueSite = CallSite<Func<CallSite, object, bool>>.Create(RuntimeBinder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(ChartPanelView), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            }
            if (CallSiteCache.EqualsOperationSite == null)
            {
                CallSiteCache.EqualsOperationSite = CallSite<Func<CallSite, object, object, object>>.Create(RuntimeBinder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.Equal, typeof(ChartPanelView), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null) }));
            }
            if (CallSiteCache.GetFirstPropertySite == null)
            {
                CallSiteCache.GetFirstPropertySite = CallSite<Func<CallSite, object, object>>.Create(RuntimeBinder.GetMember(CSharpBinderFlags.None, ResourceStrings.fqv(-1226119671), typeof(ChartPanelView), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            }
            object detailValue = CallSiteCache.GetFirstPropertySite.Target(CallSiteCache.GetFirstPropertySite, context);
            object isMissing = CallSiteCache.EqualsOperationSite.Target(CallSiteCache.EqualsOperationSite, detailValue, null);
            if (CallSiteCache.IsTrueSite.Target(CallSiteCache.IsTrueSite, isMissing))
            {
                return;
            }

            if (CallSiteCache.ReadContextPropertySite == null)
            {
                CallSiteCache.ReadContextPropertySite = CallSite<Func<CallSite, object, object>>.Create(RuntimeBinder.GetMember(CSharpBinderFlags.None, ResourceStrings.fqv(-1226119671), typeof(ChartPanelView), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            }
            object detail = CallSiteCache.ReadContextPropertySite.Target(CallSiteCache.ReadContextPropertySite, context);

            if (CallSiteCache.ConvertToBoolSite == null)
            {
                CallSiteCache.ConvertToBoolSite = CallSite<Func<CallSite, object, bool>>.Create(RuntimeBinder.Convert(CSharpBinderFlags.None, typeof(bool), typeof(ChartPanelView)));
            }
            if (CallSiteCache.EqualsVisibilitySite == null)
            {
                CallSiteCache.EqualsVisibilitySite = CallSite<Func<CallSite, object, Visibility, object>>.Create(RuntimeBinder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.Equal, typeof(ChartPanelView), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null) }));
            }
            if (CallSiteCache.ReadVisibilitySite == null)
            {
                CallSiteCache.ReadVisibilitySite = CallSite<Func<CallSite, object, object>>.Create(RuntimeBinder.GetMember(CSharpBinderFlags.None, ResourceStrings.fqv(-1226119620), typeof(ChartPanelView), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            }
            object currentVisibility = CallSiteCache.ReadVisibilitySite.Target(CallSiteCache.ReadVisibilitySite, detail);
            bool isHidden = CallSiteCache.ConvertToBoolSite.Target(CallSiteCache.ConvertToBoolSite, CallSiteCache.EqualsVisibilitySite.Target(CallSiteCache.EqualsVisibilitySite, currentVisibility, Visibility.Hidden));

            if (CallSiteCache.WriteVisibilitySite == null)
            {
                CallSiteCache.WriteVisibilitySite = CallSite<Func<CallSite, object, Visibility, object>>.Create(RuntimeBinder.SetMember(CSharpBinderFlags.None, ResourceStrings.fqv(-1226119620), typeof(ChartPanelView), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null) }));
            }
            CallSiteCache.WriteVisibilitySite.Target(CallSiteCache.WriteVisibilitySite, detail, isHidden ? Visibility.Visible : Visibility.Hidden);
        }

        private static class CallSiteCache
        {
            public static CallSite<Func<CallSite, object, object>> GetFirstPropertySite;
            public static CallSite<Func<CallSite, object, object, object>> EqualsOperationSite;
            public static CallSite<Func<CallSite, object, bool>> IsTrueSite;
            public static CallSite<Func<CallSite, object, object>> ReadContextPropertySite;
            public static CallSite<Func<CallSite, object, object>> ReadVisibilitySite;
            public static CallSite<Func<CallSite, object, Visibility, object>> EqualsVisibilitySite;
            public static CallSite<Func<CallSite, object, bool>> ConvertToBoolSite;
            public static CallSite<Func<CallSite, object, Visibility, object>> WriteVisibilitySite;
        }
    }
}
