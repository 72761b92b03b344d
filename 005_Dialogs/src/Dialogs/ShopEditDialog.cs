using DrareriaShared.UI.Extensions;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Microsoft.Win32;
using Prism.Mvvm;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System;
using System.Collections.Generic;

#nullable enable

namespace Dialogs
{
    public sealed partial class ShopEditDialog : SelroNexDialogBase
    {
        private sealed partial class ShopFormModel : BindableBase
        {
            private string shopName;

            private string address;

            private string contactPhone;

            private string shopCode;

            private string remoteAvatar;

            private string pendingLocalPath;

            public string ShopName
            {
                get
                {
                    return shopName;
                }
                set
                {
                    if (SetProperty(ref shopName, value, ResourceStrings.Get(-1226125556)))
                    {
                        RaisePropertyChanged(ResourceStrings.Get(-1226125507));
                        RaisePropertyChanged(ResourceStrings.Get(-1226125526));
                        RaiseAvatarChanged();
                    }
                }
            }

            public string Address
            {
                get
                {
                    return address;
                }
                set
                {
                    SetProperty(ref address, value, ResourceStrings.Get(-1226125480));
                }
            }

            public string ContactPhone
            {
                get
                {
                    return contactPhone;
                }
                set
                {
                    SetProperty(ref contactPhone, value, ResourceStrings.Get(-1226135870));
                }
            }

            public string ShopCode
            {
                get
                {
                    return shopCode;
                }
                set
                {
                    SetProperty(ref shopCode, value, ResourceStrings.Get(-1226125494));
                }
            }

            public string PendingLocalPath
            {
                get
                {
                    return pendingLocalPath;
                }
                private set
                {
                    pendingLocalPath = value;
                }
            }

            public void SetRemoteAvatar(string url)
            {
                remoteAvatar = url;
                RaisePropertyChanged(nameof(AvatarPreview));
                RaisePropertyChanged(nameof(HasAvatar));
                RaisePropertyChanged(nameof(ShowStoreIcon));
                RaisePropertyChanged(nameof(ShowInitialBadge));
            }

            public void SetPendingAvatar(string path)
            {
                PendingLocalPath = path;
                SetRemoteAvatar(remoteAvatar);
            }

            public string AvatarPreview
            {
                get
                {
                    if (string.IsNullOrEmpty(PendingLocalPath))
                    {
                        return remoteAvatar;
                    }
                    return PendingLocalPath;
                }
            }

            public bool HasAvatar
            {
                get
                {
                    if (string.IsNullOrEmpty(PendingLocalPath))
                    {
                        return !string.IsNullOrWhiteSpace(remoteAvatar);
                    }
                    return true;
                }
            }

            public bool ShowStoreIcon => !HasAvatar && string.IsNullOrWhiteSpace(ShopName);

            public bool ShowInitialBadge => !HasAvatar && !string.IsNullOrWhiteSpace(ShopName);

            public string StoreInitial
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(ShopName))
                    {
                        return ShopName.Trim()[0].ToString();
                    }
                    return ResourceStrings.Get(-1226174497);
                }
            }

            public string AvatarColor => GetAvatarColor(ShopName ?? ResourceStrings.Get(-1226174497));

            /// <summary>The same colour the settings page gives the shop's card.</summary>
            private static string GetAvatarColor(string name)
            {
                return BrareRia.SelroNex.ViewModels.SelroNexSettingsViewModel.PickAvatarColor(name);
            }

            private void RaiseAvatarChanged()
            {
                RaisePropertyChanged(nameof(StoreInitial));
                RaisePropertyChanged(nameof(AvatarColor));
                RaisePropertyChanged(nameof(ShowStoreIcon));
                RaisePropertyChanged(nameof(ShowInitialBadge));
            }
        }

        private readonly ISelroNexService selroNexService;

        private readonly string uploadPath;

        private readonly ShopFormModel form;

        private readonly ISelroNexFileUploadService? fileUploadService;

        internal ShopEditDialog(ISelroNexService service, string shopCode)
        {
            selroNexService = service;
            uploadPath = shopCode;
            fileUploadService = LordaFen.AttachBridge.Services?.Upload;
            form = new ShopFormModel();
            InitializeComponent();
            DataContext = form;
            Loaded += OnLoaded;
        }

        private async Task LoadSettingsAsync()
        {
            ShopSettings shopSettings = await selroNexService.GetSettingsAsync();
            form.ShopName = shopSettings.ShopName;
            form.SetRemoteAvatar(shopSettings.AvatarUrl ?? string.Empty);
            form.Address = shopSettings.Address;
            form.ContactPhone = shopSettings.ContactPhone;
            form.ShopCode = shopSettings.ShopCode;
        }

        private void AvatarArea_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = ResourceStrings.Get(-1226129236),
                FilterIndex = 1
            };
            openFileDialog.SetFilterOrNone(ResourceStrings.Get(-1226129197));
            if (openFileDialog.ShowDialog(this).GetValueOrDefault())
            {
                FileInfo fileInfo = new FileInfo(openFileDialog.FileName);
                if (fileInfo.Length > 2097152L)
                {
                    MessageBox.Show(ResourceStrings.Get(-1226125415), ResourceStrings.Get(-1226175372), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    form.SetPendingAvatar(openFileDialog.FileName);
                }
            }
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void SaveButton_Click(object? sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(form.ShopName))
            {
                MessageBox.Show(ResourceStrings.Get(-1226125628), ResourceStrings.Get(-1226175372), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            try
            {
                saveButton.IsEnabled = false;
                saveButton.Content = ResourceStrings.Get(-1226125322);
                string text = GetAvatarFileKey();

                if (!string.IsNullOrEmpty(form.PendingLocalPath) && fileUploadService is not null)
                {
                    try
                    {
                        SelroNexFileUploadResult uploadResult = await fileUploadService.UploadFileAsync(form.PendingLocalPath, uploadPath);
                        text = uploadResult.FileKey;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Concat(ResourceStrings.Get(-1226125337), ex.Message), ResourceStrings.Get(-1226134860), MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                }

                ShopSettings shopSettings = new ShopSettings
                {
                    ShopName = form.ShopName
                };
                shopSettings.AvatarUrl = text ?? string.Empty;
                shopSettings.Address = form.Address;
                shopSettings.ContactPhone = form.ContactPhone;
                shopSettings.ShopCode = form.ShopCode;
                ShopSettings shopSettings2 = shopSettings;
                ShopSettings shopSettings3 = await selroNexService.GetSettingsAsync();
                shopSettings2.Templates = shopSettings3.Templates;
                await selroNexService.SaveSettingsAsync(shopSettings2);
                DialogResult = true;
                Close();
            }
            catch (Exception ex2)
            {
                MessageBox.Show(string.Concat(ResourceStrings.Get(-1226134824), ex2.Message), ResourceStrings.Get(-1226134860), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                saveButton.IsEnabled = true;
                saveButton.Content = ResourceStrings.Get(-1226119975);
            }
        }

        private string GetAvatarFileKey()
        {
            string text = form.AvatarPreview;
            if (!(string.IsNullOrEmpty(text) || text == form.PendingLocalPath))
            {
                string str = ResourceStrings.Get(-1226150723);
                if (text != null && text.StartsWith(str, StringComparison.OrdinalIgnoreCase))
                {
                    string value = ResourceStrings.Get(-1226150734);
                    int num = text.IndexOf(value, StringComparison.OrdinalIgnoreCase);
                    if (num >= 0)
                    {
                        int num2 = num + value.Length;
                        int num3 = text.IndexOf('?', num2);
                        if (num3 >= 0)
                        {
                            return text.Substring(num2, num3 - num2);
                        }
                        return text.Substring(num2);
                    }
                    return string.Empty;
                }
                return text ?? string.Empty;
            }
            return string.Empty;
        }

        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                await LoadSettingsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ResourceStrings.Get(-1226134860), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
