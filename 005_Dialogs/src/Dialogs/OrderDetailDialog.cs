using System;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DrareriaShared.UI;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using DrareriaShared.UI.Extensions;
using BrareRia.SelroNex.ViewModels;

namespace Dialogs
{
	internal sealed partial class OrderDetailDialog : SelroNexDialogBase
	{
		private readonly ISelroNexFileUploadService fileUploadService;

		internal OrderDetailDialog(ISelroNexService service, string orderNo)
		{
			fileUploadService = LordaFen.AttachBridge.Services?.Upload;
			InitializeComponent();
			base.DataContext = new OrderDetailViewModel(service, fileUploadService, orderNo);
			AttachRowMenus();
		}

		private void OnPaymentGridDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (paymentGrid.SelectedItem is OrderPaymentLine payment && base.DataContext is OrderDetailViewModel viewModel)
			{
				viewModel.ViewReceipt(payment);
			}
		}

		/// <summary>Hands the wheel on to the parent element, so a grid scrolls with its dialog.</summary>
		internal static void ForwardMouseWheel(DependencyObject source, MouseWheelEventArgs e)
		{
			if (e.Handled || source == null)
			{
				return;
			}
			UIElement parent = VisualTreeHelper.GetParent(source) as UIElement;
			if (parent == null)
			{
				return;
			}
			e.Handled = true;
			parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
			{
				RoutedEvent = UIElement.MouseWheelEvent,
				Source = source
			});
		}

		private void AttachRowMenus()
		{
			lineGrid.RowMenuRequested = new Action<object, ContextMenu>(BuildLineMenu);
			paymentGrid.RowMenuRequested = new Action<object, ContextMenu>(BuildPaymentMenu);
			attachmentGrid.RowMenuRequested = new Action<object, ContextMenu>(BuildAttachmentMenu);
			invoiceGrid.RowMenuRequested = new Action<object, ContextMenu>(BuildInvoiceAttachmentMenu);
		}

		internal void ShowOwned(Window owner)
		{
			base.Owner = owner;
			ShowDialog();
		}

		private void OnCopyClick(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			string text = (button as FrameworkElement)?.Tag as string;
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			try
			{
				Clipboard.SetText(text);
			}
			catch
			{
				return;
			}
			TextBlock copyLabel = ((Control)button).Template.FindName(ResourceStrings.fqv(-1226113203), button) as TextBlock;
			if (copyLabel == null)
			{
				return;
			}
			copyLabel.Text = ResourceStrings.fqv(-1226113154);
			DispatcherTimer copyTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(1.2)
			};
			copyTimer.Tick += (_, __) =>
			{
				copyTimer.Stop();
				copyLabel.Text = ResourceStrings.fqv(-1226113186);
			};
			copyTimer.Start();
		}

		private void OnAllocationOrderClick(object sender, RoutedEventArgs e)
		{
			AllocationRow row = (sender as FrameworkElement)?.DataContext as AllocationRow;
			if (row != null && base.DataContext is OrderDetailViewModel orderDetailViewModel)
			{
				orderDetailViewModel.OpenOrder(row.OrderNo);
			}
		}

		private void OnMouseWheel(object sender, MouseWheelEventArgs e)
		{
			ForwardMouseWheel(sender as DependencyObject, e);
		}

		private void OnGridPreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			ForwardMouseWheel(sender as DependencyObject, e);
		}

		private void OnScrollViewerPreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (!(sender is ScrollViewer scrollViewer) || e.Handled)
			{
				return;
			}
			bool atScrollEnd = ((e.Delta <= 0) ? (scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 0.5) : (scrollViewer.VerticalOffset <= 0.5));
			if (atScrollEnd)
			{
				ForwardMouseWheel(scrollViewer, e);
			}
		}

		private void OnAttachmentDownloadClick(object sender, RoutedEventArgs e)
		{
			OrderAttachment attachment = (sender as FrameworkElement)?.Tag as OrderAttachment;
			if (attachment != null && !string.IsNullOrEmpty(attachment.DownloadUrl))
			{
				FileDownloader.Download(Owner, attachment.DownloadUrl, attachment.FileName);
			}
		}

		private void OnLineAttachmentDownloadClick(object sender, RoutedEventArgs e)
		{
			OrderLineModel line = (sender as FrameworkElement)?.Tag as OrderLineModel;
			if (line != null && !string.IsNullOrEmpty(line.LinkedAttachmentUrl))
			{
				FileDownloader.Download(Owner, line.LinkedAttachmentUrl, line.LinkedAttachmentName);
			}
		}

		private static bool IsInteractiveElement(DependencyObject element)
		{
			for (DependencyObject dependencyObject = element; dependencyObject != null && !(dependencyObject is DataGridRow); dependencyObject = VisualTreeHelper.GetParent(dependencyObject))
			{
				if (dependencyObject is System.Windows.Controls.Primitives.ToggleButton)
				{
					return true;
				}
				FrameworkElement frameworkElement = dependencyObject as FrameworkElement;
				if (frameworkElement != null && frameworkElement.Tag != null)
				{
					return true;
				}
			}
			return false;
		}

		private void OnPaymentVoucherMouseDown(object sender, MouseButtonEventArgs e)
		{
			OrderPaymentLine payment = (sender as FrameworkElement)?.Tag as OrderPaymentLine;
			if (payment != null && !string.IsNullOrEmpty(payment.VoucherPath))
			{
				new FilePreviewDialog(ImageUtils.ResolvePath(payment.VoucherPath), ImageUtils.BuildFileName(payment.VoucherPath, payment.ReceiptNo), null)
				{
					Owner = Owner
				}.ShowDialog();
				e.Handled = true;
			}
		}

		private void OnLineAttachmentMouseDown(object sender, MouseButtonEventArgs e)
		{
			OrderLineModel line = (sender as FrameworkElement)?.Tag as OrderLineModel;
			if (line != null && !string.IsNullOrEmpty(line.LinkedAttachmentUrl))
			{
				new FilePreviewDialog(line.LinkedAttachmentUrl, line.LinkedAttachmentName, this.FindAttachmentThumbnail(line.LinkedAttachmentId))
				{
					Owner = Owner
				}.ShowDialog();
			}
		}

		private string FindAttachmentThumbnail(string attachmentId)
		{
			if (string.IsNullOrEmpty(attachmentId))
			{
				return null;
			}
			if (!(base.DataContext is OrderDetailViewModel orderDetailViewModel))
			{
				return null;
			}
			ObservableCollection<OrderAttachment> attachments = orderDetailViewModel.Order?.Attachments;
			if (attachments == null)
			{
				return null;
			}
			foreach (OrderAttachment item in attachments)
			{
				if (item.AttachmentId == attachmentId)
				{
					return item.ThumbnailUrl;
				}
			}
			return null;
		}

		private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
		{
			DependencyObject parent = VisualTreeHelper.GetParent(element);
			while (parent != null && !(parent is T))
			{
				parent = VisualTreeHelper.GetParent(parent);
			}
			return parent as T;
		}

		private bool HasPermission(string permission)
		{
			return (base.DataContext as OrderDetailViewModel)?.HasPermission2(permission) ?? false;
		}

		private void BuildLineMenu(object item, ContextMenu menu)
		{
			if (item is OrderLineModel && base.DataContext is OrderDetailViewModel orderDetailViewModel && orderDetailViewModel.CanEditOrder)
			{
				menu.Items.Add(SelroNexIcons.IconMenuItem(ResourceStrings.fqv(-1226160608), ResourceStrings.fqv(-1226116937), orderDetailViewModel.EditLineCommand, item, true));
				menu.Items.Add(SelroNexIcons.IconMenuItem(ResourceStrings.fqv(-1226162119), ResourceStrings.fqv(-1226116946), orderDetailViewModel.RemoveLineCommand, item, true));
			}
		}

		private void BuildPaymentMenu(object item, ContextMenu menu)
		{
			OrderPaymentLine payment = item as OrderPaymentLine;
			if (payment == null)
			{
				return;
			}
			object dataContext = base.DataContext;
			OrderDetailViewModel viewModel = dataContext as OrderDetailViewModel;
			if (viewModel != null)
			{
				menu.Items.Add(SelroNexIcons.IconMenuItem(ResourceStrings.fqv(-1226116955), ResourceStrings.fqv(-1226119529), delegate
				{
					viewModel.ViewReceipt(payment);
				}));
				if (viewModel.CanRecordPaymentForOrder)
				{
					menu.Items.Add(SelroNexIcons.IconMenuItem(ResourceStrings.fqv(-1226160608), ResourceStrings.fqv(-1226116937), viewModel.EditPaymentCommand, payment, !payment.IsVoided));
					menu.Items.Add(SelroNexIcons.IconMenuItem(ResourceStrings.fqv(-1226163040), ResourceStrings.fqv(-1226116908), viewModel.VoidPaymentCommand, payment, !payment.IsVoided));
				}
			}
		}

		private void BuildAttachmentMenu(object item, ContextMenu menu)
		{
			if (item is OrderAttachment && base.DataContext is OrderDetailViewModel orderDetailViewModel && orderDetailViewModel.CanEditOrder)
			{
				menu.Items.Add(SelroNexIcons.IconMenuItem(ResourceStrings.fqv(-1226162119), ResourceStrings.fqv(-1226116946), orderDetailViewModel.RemoveAttachmentCommand, item, true));
			}
		}

		private void BuildInvoiceAttachmentMenu(object item, ContextMenu menu)
		{
			if (item is OrderAttachment && base.DataContext is OrderDetailViewModel orderDetailViewModel && orderDetailViewModel.CanEditInvoice)
			{
				menu.Items.Add(SelroNexIcons.IconMenuItem(ResourceStrings.fqv(-1226162119), ResourceStrings.fqv(-1226116946), orderDetailViewModel.RemoveAttachmentCommand, item, true));
			}
		}
	}
}
