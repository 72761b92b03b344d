/*
 * Code-behind for a WPF dialog that manages price books. It creates a PriceBookManageViewModel as
 * its DataContext and wires four pickers to it: two choose the product and material of a new book,
 * and two set the list's product and material filters. On Loaded it awaits the master data, then
 * either selects a book by a requested id or prepares a new book from the constructor's product
 * and material ids. Each picker is refilled from the view model just before it opens. The
 * dialog-opened handlers reset the render transform of the enclosing PopupRoot, once at once and
 * again after 400 ms.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrareRia.SelroNex.ViewModels;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using MaterialDesignThemes.Wpf;

namespace Dialogs
{
    internal sealed partial class PriceBookManageDialog : SelroNexDialogBase
    {
        /// <summary>
        /// Set through SetRequestedId and read in the Loaded handler, so it must be set before the
        /// window loads; when non-empty it takes priority over the constructor's product and
        /// material ids.
        /// </summary>
        private string _requestedId;

        /// <summary>
        /// Passes null ids, so loading only fills master data and neither selects nor prepares a
        /// book.
        /// </summary>
        public PriceBookManageDialog(ISelroNexService service)
            : this(service, (string)null, (string)null)
        {
        }

        public PriceBookManageDialog(ISelroNexService service, string productId, string materialId)
        {
            InitializeComponent();
            PriceBookManageViewModel viewModel = new PriceBookManageViewModel(service);
            base.DataContext = viewModel;
            // Both pickers share one handler name; the compiler picks the Product or Material
            // overload that fits each event's delegate type.
            NewProductPicker.SelectedProductChanged += OnPointerItemChanged;
            NewMaterialPicker.SelectedMaterialChanged += OnPointerItemChanged;
            ProductPicker.SelectedProductChanged += OnFilterItemChanged;
            MaterialPicker.SelectedMaterialChanged += OnFilterItemChanged;
            base.Loaded += async delegate
            {
                // Awaited first so that Products and Materials are filled before any book is
                // selected or prepared.
                await viewModel.LoadMasterDataAsync();
                if (!string.IsNullOrEmpty(GetRequestedId()))
                {
                    viewModel.SelectBookById(GetRequestedId());
                    return;
                }

                // With neither id given the dialog opens with no new book prepared.
                if (string.IsNullOrEmpty(productId) && string.IsNullOrEmpty(materialId))
                {
                    return;
                }

                // The picker lists are assigned before the selection calls so that the ids have
                // items to match against.
                NewProductPicker.Products = viewModel.Products.ToList();
                NewMaterialPicker.Materials = viewModel.Materials;
                viewModel.PrepareNewBook(productId, materialId);
                if (!string.IsNullOrEmpty(productId))
                {
                    NewProductPicker.SetSelectedProductById(productId);
                }

                if (!string.IsNullOrEmpty(materialId))
                {
                    NewMaterialPicker.SetSelectedMaterialById(materialId);
                }
            };
            // A resource found under "dfvjr" is stored in TitleBar under the different key
            // "dfvjt"; a key that is not found leaves TitleBar unchanged.
            object titleBarResource = TryFindResource("dfvjs");
            if (titleBarResource != null)
            {
                TitleBar.Resources["dfvjs"] = titleBarResource;
            }
            object thumbResource = TryFindResource("dfvjr");
            if (thumbResource != null)
            {
                TitleBar.Resources["dfvjt"] = thumbResource;
            }
        }

        internal string GetRequestedId() => _requestedId;

        internal void SetRequestedId(string id)
        {
            _requestedId = id;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnNewProduct(object sender, RoutedEventArgs e)
        {
            // Every handler returns without effect when DataContext is not the expected view
            // model.
            if (!(DataContext is PriceBookManageViewModel priceBookManageViewModel))
            {
                return;
            }

            // Products is copied with ToList on every open, while Materials is assigned as it
            // stands.
            NewProductPicker.Products = priceBookManageViewModel.Products.ToList();
            // Clears the picker's selection when no new product has been chosen yet, so it does
            // not show an earlier pick.
            if (priceBookManageViewModel.NewProduct == null)
            {
                NewProductPicker.SetSelectedProductById((string)null);
            }

            NewProductPicker.Open(AddProductButton);
        }

        private void OnNewMaterial(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is PriceBookManageViewModel priceBookManageViewModel))
            {
                return;
            }

            NewMaterialPicker.Materials = priceBookManageViewModel.Materials;
            NewMaterialPicker.Open(AddMaterialButton);
        }

        /// <summary>A product picked for the new book becomes the book's product.</summary>
        private void OnPointerItemChanged(Product product)
        {
            if (DataContext is PriceBookManageViewModel priceBookManageViewModel)
            {
                priceBookManageViewModel.NewProduct = product;
            }
        }

        /// <summary>A material picked for the new book becomes the book's material.</summary>
        private void OnPointerItemChanged(Material material)
        {
            if (DataContext is PriceBookManageViewModel priceBookManageViewModel)
            {
                priceBookManageViewModel.NewMaterial = material;
            }
        }

        /// <summary>A product picked in the filter bar filters the list by it.</summary>
        private void OnFilterItemChanged(Product product)
        {
            if (DataContext is PriceBookManageViewModel priceBookManageViewModel)
            {
                // Clearing the picker gives a null id; OnFilterClean uses string.Empty instead,
                // and OnFilterProductPopup treats both as no filter.
                priceBookManageViewModel.SelectedProductFilterId = product?.ProductId;
            }
        }

        /// <summary>A material picked in the filter bar filters the list by it.</summary>
        private void OnFilterItemChanged(Material material)
        {
            if (DataContext is PriceBookManageViewModel priceBookManageViewModel)
            {
                priceBookManageViewModel.SelectedMaterialFilterId = material?.MaterialId;
            }
        }

        private void OnFilterProductPopup(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is PriceBookManageViewModel priceBookManageViewModel))
            {
                return;
            }

            ProductPicker.Products = priceBookManageViewModel.Products.ToList();
            // Only an empty filter clears the picker; an existing filter keeps its selection.
            if (string.IsNullOrEmpty(priceBookManageViewModel.SelectedProductFilterId))
            {
                ProductPicker.SelectedProduct = null;
            }

            ProductPicker.Open(OpenProductPickerButton);
        }

        private void OnFilterMaterialPopup(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is PriceBookManageViewModel priceBookManageViewModel))
            {
                return;
            }

            MaterialPicker.Materials = priceBookManageViewModel.Materials;
            MaterialPicker.Open(OpenMaterialPickerButton);
        }

        private void OnFilterClean(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is PriceBookManageViewModel priceBookManageViewModel))
            {
                return;
            }

            // Only the product picker's selection is reset; the material picker keeps its
            // selection while its filter id is emptied.
            ProductPicker.SelectedProduct = null;
            priceBookManageViewModel.SelectedProductFilterId = string.Empty;
            priceBookManageViewModel.SelectedMaterialFilterId = string.Empty;
        }

        private void PriceBook_OnTableRowClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked row's DataContext is the entry. The event is marked handled whenever
            // both entry and view model exist, even if the command refuses to run.
            PriceBookEntry priceBookEntry = (sender as FrameworkElement)?.DataContext as PriceBookEntry;
            PriceBookManageViewModel priceBookManageViewModel = DataContext as PriceBookManageViewModel;
            if (priceBookEntry == null || priceBookManageViewModel == null)
            {
                return;
            }

            if (priceBookManageViewModel.OpenDetailCommand.CanExecute(priceBookEntry))
            {
                priceBookManageViewModel.OpenDetailCommand.Execute(priceBookEntry);
            }

            e.Handled = true;
        }

        private void OnDialogOpened(object sender, DialogOpenedEventArgs eventArgs)
        {
            OnDialogOpened(sender as DialogHost);
        }

        private void OnDetailDialogOpened(object sender, DialogOpenedEventArgs eventArgs)
        {
            OnDialogOpened(sender as DialogHost);
            // When the view model is in its unit-prompt state, focus moves to the prompt button
            // after the detail dialog opens.
            if (DataContext is PriceBookManageViewModel priceBookManageViewModel && priceBookManageViewModel.IsUnitPrompt && UnitPromptButton != null)
            {
                UnitPromptButton.Focus();
            }
        }

        /// <summary>
        /// Skips hosts without content. The timer ticks once, stops itself and repeats the reset
        /// for the host it captured.
        /// </summary>
        private void OnDialogOpened(DialogHost host)
        {
            if (host?.DialogContent == null)
            {
                return;
            }

            RemoveAnimateTransform(host);
            DispatcherTimer timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400.0)
            };
            timer.Tick += delegate
            {
                timer.Stop();
                RemoveAnimateTransform(host);
            };
            timer.Start();
        }

        /// <summary>
        /// Walks up the visual tree from the dialog content to the first FrameworkElement whose
        /// runtime type name is "PopupRoot". It sets that element's RenderTransform to identity and
        /// stops; if no such ancestor exists, nothing changes.
        /// </summary>
        private static void RemoveAnimateTransform(DialogHost host)
        {
            DependencyObject parent = host.DialogContent as DependencyObject;
            while (parent != null)
            {
                FrameworkElement element = parent as FrameworkElement;
                if (element != null && element.GetType().Name == "PopupRoot")
                {
                    element.RenderTransform = Transform.Identity;
                    break;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }
        }
    }
}
