using DrareriaShared.UI;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using BrareRia.SelroNex.ViewModels;

namespace Dialogs
{
    public sealed partial class CustomerListView : UserControl, IComponentConnector
    {
        internal SelroNexDataGrid dataGrid;
        private bool contentLoaded;

        public CustomerListView()
        {
            InitializeComponent();
            dataGrid.PermissionCheck = HasPermission;
            dataGrid.RowMenuRequested = OnRowMenuRequested;
        }

        private static T? FindAncestor<T>(DependencyObject? obj) where T : DependencyObject
        {
            for (; obj is not null; obj = VisualTreeHelper.GetParent(obj))
            {
                if (obj is T result)
                {
                    return result;
                }
            }
            return null;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!contentLoaded)
            {
                contentLoaded = true;
                Uri resourceLocator = new Uri(ResourceStrings.Get(-1226119538), UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 1)
            {
                dataGrid = (SelroNexDataGrid)target;
                dataGrid.MouseDoubleClick += DataGrid_MouseDoubleClick;
            }
            else
            {
                contentLoaded = true;
            }
        }

        private bool HasPermission(string key)
        {
            return (DataContext as CustomerListViewModel)?.PassesFilter(key) ?? false;
        }

        private void OnRowMenuRequested(object? row, ContextMenu menu)
        {
            CustomerInfo customerInfo = row as CustomerInfo;
            if (customerInfo != null && DataContext is CustomerListViewModel customerListViewModel)
            {
                menu.Items.Add(SelroNexIcons.IconMenuItem(ResourceStrings.Get(-1226119834), ResourceStrings.Get(-1226119529), customerListViewModel.ViewDetailCommand, customerInfo, true));
            }
        }
    }
}
