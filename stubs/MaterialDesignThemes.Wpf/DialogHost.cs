// Stand-in for MaterialDesignThemes' DialogHost: a content control that lays a modal overlay over its
// content. The overlay shows the content handed to Show, or DialogContent when IsOpen is set; the loaded
// hosts are found by their Identifier for the static Show, Close and GetDialogSession.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : ContentControl
    {
        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(DialogHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        private static readonly DependencyProperty ShownContentProperty = DependencyProperty.Register(
            "ShownContent", typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();

        private DialogSession session;
        private object closeParameter;

        public DialogHost()
        {
            this.Template = CreateTemplate();
            this.Loaded += (sender, e) => { if (!LoadedHosts.Contains(this)) LoadedHosts.Add(this); };
            this.Unloaded += (sender, e) => LoadedHosts.Remove(this);
        }

        public event DialogOpenedEventHandler DialogOpened;

        public object Identifier
        {
            get { return this.GetValue(IdentifierProperty); }
            set { this.SetValue(IdentifierProperty, value); }
        }

        public object DialogContent
        {
            get { return this.GetValue(DialogContentProperty); }
            set { this.SetValue(DialogContentProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)this.GetValue(IsOpenProperty); }
            set { this.SetValue(IsOpenProperty, value); }
        }

        /// <summary>Shows the content on the loaded host with that identifier; completes with the close parameter.</summary>
        public static Task<object> Show(object content, object dialogIdentifier)
        {
            DialogHost host = Find(dialogIdentifier);
            if (host.IsOpen)
            {
                throw new InvalidOperationException("The DialogHost is already open.");
            }
            host.session = new DialogSession(content);
            host.IsOpen = true;
            return host.session.Task;
        }

        public static void Close(object dialogIdentifier)
        {
            Close(dialogIdentifier, null);
        }

        public static void Close(object dialogIdentifier, object parameter)
        {
            DialogHost host = Find(dialogIdentifier);
            if (host.session == null)
            {
                throw new InvalidOperationException("The DialogHost is not open.");
            }
            host.closeParameter = parameter;
            // Closing cannot be cancelled in this stub. MaterialDesignThemes first raises
            // DialogClosing, and its handlers can cancel the close.
            host.IsOpen = false;
        }

        /// <summary>The session open on the host with that identifier, or null when it is closed.</summary>
        public static DialogSession GetDialogSession(object dialogIdentifier)
        {
            return Find(dialogIdentifier).session;
        }

        private static DialogHost Find(object dialogIdentifier)
        {
            List<DialogHost> hosts = LoadedHosts.Where(host => Equals(host.Identifier, dialogIdentifier)).ToList();
            if (hosts.Count == 0)
            {
                throw new InvalidOperationException("No loaded DialogHost has the Identifier '" + dialogIdentifier + "'.");
            }
            if (hosts.Count > 1)
            {
                throw new InvalidOperationException("More than one loaded DialogHost has the Identifier '" + dialogIdentifier + "'.");
            }
            return hosts[0];
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DialogHost host = (DialogHost)d;
            if ((bool)e.NewValue)
            {
                // Set through IsOpen (or a binding) rather than Show: the session shows DialogContent.
                if (host.session == null)
                {
                    host.session = new DialogSession(host.DialogContent);
                }
                host.closeParameter = null;
                host.SetValue(ShownContentProperty, host.session.Content);
                host.DialogOpened?.Invoke(host, new DialogOpenedEventArgs(host.session));
            }
            else
            {
                DialogSession ended = host.session;
                host.session = null;
                host.ClearValue(ShownContentProperty);
                ended?.End(host.closeParameter);
                host.closeParameter = null;
            }
        }

        private static ControlTemplate CreateTemplate()
        {
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));

            FrameworkElementFactory dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ShownContentProperty));

            FrameworkElementFactory card = new FrameworkElementFactory(typeof(Border));
            card.SetValue(Border.BackgroundProperty, Brushes.White);
            card.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            card.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            card.AppendChild(dialog);

            FrameworkElementFactory overlay = new FrameworkElementFactory(typeof(Grid));
            overlay.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
            overlay.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(IsOpen))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
            });
            overlay.AppendChild(card);

            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(content);
            root.AppendChild(overlay);
            return new ControlTemplate(typeof(DialogHost)) { VisualTree = root };
        }
    }
}
