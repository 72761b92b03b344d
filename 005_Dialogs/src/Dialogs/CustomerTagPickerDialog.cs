/*
 * A window for picking customer tags, whose view model is seeded with the already selected ids and
 * loads the tag list when the window loads. The refresh button opens the tag table editor modally,
 * then reloads the list. After each load, and once on first render, the window height is fitted to
 * its content. OK and cancel set DialogResult, and the caller reads GetSelectedTagIds afterwards.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using BrareRia.SelroNex.ViewModels;
using DrareriaShared.UI.Controls;
using System.Runtime.CompilerServices;
using DrareriaShared.UI.Services;

namespace Dialogs
{
    public sealed partial class CustomerTagPickerDialog : SelroNexDialogBase
    {
        private readonly ISelroNexService _service;
        private readonly CustomerTagPickerViewModel _viewModel;
        /// <summary>
        /// Makes the ContentRendered sizing run only on the first render.
        /// </summary>
        bool _layoutUpdated;

        internal CustomerTagPickerDialog(ISelroNexService service, IEnumerable<string> selectedTagIds)
        {
            InitializeComponent();
            _service = service;
            _viewModel = new CustomerTagPickerViewModel(service, selectedTagIds);
            DataContext = _viewModel;
            ContentRendered += OnWindowReady;
            Loaded += OnLoaded;
        }

        internal List<string> GetSelectedTagIds()
        {
            return _viewModel.SelectedTagIds;
        }

        private void OnWindowReady(object sender, EventArgs e)
        {
            if (_layoutUpdated)
            {
                return;
            }

            _layoutUpdated = true;
            RefreshWindowSize();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The height is refitted only after loading completes, because the number of loaded
            // tags changes the content height.
            await _viewModel.LoadAsync();
            RefreshWindowSize();
        }

        private async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the tag editor closes, so the reload that follows sees its
            // edits.
            new DictTableDialog(_service, DictTableViewModel.TableKind.Tag)
            {
                Owner = this
            }.ShowDialog();
            await _viewModel.LoadAsync();
            RefreshWindowSize();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void RefreshWindowSize()
        {
            // Setting SizeToContent to Height and forcing a layout pass fits the height now;
            // returning to Manual stops the height from tracking later content changes and keeps
            // it resizable.
            SizeToContent = SizeToContent.Height;
            UpdateLayout();
            SizeToContent = SizeToContent.Manual;
        }
    }
}
