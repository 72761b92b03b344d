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
    public sealed partial class CustomerListView : UserControl
    {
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

        private void DataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (dataGrid.SelectedItem is CustomerInfo customer && DataContext is CustomerListViewModel viewModel
                && viewModel.ViewDetailCommand.CanExecute(customer))
            {
                viewModel.ViewDetailCommand.Execute(customer);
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
