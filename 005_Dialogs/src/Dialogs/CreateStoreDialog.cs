using DrareriaShared.UI.Extensions;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

namespace Dialogs
{
    public sealed partial class CreateStoreDialog : SelroNexDialogBase
    {
        private readonly ISelroNexService selroNexService;
        private readonly StoreCreateRequest request;
        private TaskCompletionSource<StoreInfo> completionSource;

        internal CreateStoreDialog(ISelroNexService selroNexService)
        {
            this.InitializeComponent();
            this.selroNexService = selroNexService;
            this.request = new StoreCreateRequest();
            this.DataContext = this.request;
        }

        internal async Task<StoreInfo> ShowDialogAsync(Window parentWindow)
        {
            this.Owner = parentWindow;
            TaskCompletionSource<StoreInfo> completion = new TaskCompletionSource<StoreInfo>();
            this.completionSource = completion;
            this.ShowDialog();
            if (!completion.Task.IsCompleted)
            {
                completion.TrySetResult(null);
            }
            return await completion.Task;
        }

        private void OnAvatarAreaMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = ResourceStrings.fqv(-1226125761);
            dialog.SetFilterOrNone(ResourceStrings.fqv(-1226125780));
            dialog.FilterIndex = 1;

            if (dialog.ShowDialog(this).GetValueOrDefault())
            {
                FileInfo fileInfo = new FileInfo(dialog.FileName);
                if (fileInfo.Length > 2 * 1024 * 1024)
                {
                    System.Windows.MessageBox.Show(ResourceStrings.fqv(-1226125415), ResourceStrings.fqv(-1226175372), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                this.request.LicensePath = dialog.FileName;
                this.request.ErrorMessage = null;
            }
        }

        private async void OnCreateButtonClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(this.request.Name))
            {
                this.request.ErrorMessage = ResourceStrings.fqv(-1226125628);
                this.NameTextBox.Focus();
                return;
            }

            try
            {
                this.request.IsCreating = true;
                this.request.ErrorMessage = null;

                var storeInfo = await this.SubmitAsync();

                if (storeInfo != null)
                {
                    this.completionSource.TrySetResult(storeInfo);
                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    this.request.ErrorMessage = ResourceStrings.fqv(-1226125587);
                }
            }
            catch (Exception ex)
            {
                this.request.ErrorMessage = ResourceStrings.fqv(-1226125808) + ex.Message;
            }
            finally
            {
                this.request.IsCreating = false;
            }
        }

        private async Task<StoreInfo> SubmitAsync()
        {
            return await this.selroNexService.CreateStoreAsync(this.request);
        }
    }
}
