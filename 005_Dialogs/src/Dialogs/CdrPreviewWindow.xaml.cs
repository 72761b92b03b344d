using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BrareRia.ViewModels;

namespace Dialogs
{
    public sealed partial class CdrPreviewWindow : Window
    {
        private Action<bool> stateListeners;

        public CdrPreviewWindow()
        {
            InitializeComponent();
            // ZoomImageViewer registers these properties under looked-up ids, so XAML cannot bind
            // them by name; their DependencyProperty objects need none.
            PickerHost.SetBinding(ZoomImageViewer.ImageSourceProperty, new Binding(nameof(CdrFilePreviewViewModel.CdrThumbnail)));
            PickerHost.SetBinding(ZoomImageViewer.OverlayBackgroundProperty, new Binding(nameof(CdrFilePreviewViewModel.OverlayBackground)));
        }

        // Public API
        /// <summary>
        /// Registers a handler that is invoked with the new state.
        /// </summary>
        public void AddStateListener(Action<bool> listener)
        {
            // Lock-free add. If another thread replaced the field between the read and the
            // exchange, CompareExchange returns that newer value and the loop retries with it, so
            // no concurrent registration is lost. Adding the same handler twice makes it run
            // twice.
            Action<bool> current = stateListeners;
            Action<bool> previous;
            do
            {
                previous = current;
                // Combining with a null listener returns previous unchanged. Combining into a null
                // field yields just the listener.
                var combined = (Action<bool>)Delegate.Combine(previous, listener);
                current = Interlocked.CompareExchange(ref stateListeners, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Removes a previously registered state handler.
        /// </summary>
        public void RemoveStateListener(Action<bool> listener)
        {
            // Same retry loop as AddStateListener. An add and a remove running at once cannot
            // overwrite each other.
            Action<bool> current = stateListeners;
            Action<bool> previous;
            do
            {
                previous = current;
                // Removes only the last matching registration, so a handler added twice still runs
                // once. An unknown handler leaves the list unchanged. Removing the last handler
                // sets the field to null.
                var reduced = (Action<bool>)Delegate.Remove(previous, listener);
                current = Interlocked.CompareExchange(ref stateListeners, reduced, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Returns the path of the previewed file.
        /// </summary>
        public string GetFilePath() => (base.DataContext as CdrFilePreviewViewModel)?.CdrFilePath;

        /// <summary>
        /// Indicates whether the preview is currently pinned.
        /// </summary>
        public bool IsPinned
        {
            // Without a CdrFilePreviewViewModel as DataContext, this reports false, GetFilePath
            // returns null and SetFilePath does nothing.
            get => (base.DataContext as CdrFilePreviewViewModel)?.IsPinned ?? false;
        }

        /// <summary>
        /// Reloads the preview from the given file.
        /// </summary>
        public void SetFilePath(string filePath) => (base.DataContext as CdrFilePreviewViewModel)?.ReloadCdrFile(filePath);

        // Event handlers
        /// <summary>
        /// Drags the window when the title bar is clicked; toggles maximize on double-click.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // On a double-click, the second press toggles the window state instead of starting a
            // drag.
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
            }
            else
            {
                // DragMove needs the left button held down. That is why it is only called from
                // this left-button-down handler.
                DragMove();
            }
        }

        /// <summary>
        /// Maximize or restore the window.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        /// <summary>
        /// Toggles the background color selection popup.
        /// </summary>
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (MenuPopup.IsOpen)
            {
                MenuPopup.IsOpen = false;
            }
            else
            {
                MenuPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Closes the background color selection popup.
        /// </summary>
        private void ClosePopupButton_Click(object sender, RoutedEventArgs e)
        {
            MenuPopup.IsOpen = false;
        }

        /// <summary>
        /// Ignores clicks on the background area inside the popup.
        /// </summary>
        private void PopupContent_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { }

        // Private helpers
        /// <summary>
        /// Toggles between normal and maximized window states.
        /// </summary>
        private void ToggleMaximize()
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Applies the selected background color by reading the tag from the clicked button.
        /// </summary>
        private void BackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's tag holds the index of the selected background
            var button = sender as Button;
            var tag = button?.Tag as string;
            if (tag == null)
            {
                return;
            }

            int index;
            // The unsigned cast rejects negative and too-large indexes in one compare. For
            // example, "-1" becomes 4294967295 and "4" is not below the length of 4, so both
            // return without change.
            if (!int.TryParse(tag, out index) || (uint)index >= (uint)BackgroundBrushes.Length)
            {
                return;
            }

            // Valid background options: white, light gray, dark gray, and a checkerboard pattern
            var viewModel = base.DataContext as CdrFilePreviewViewModel;
            if (viewModel != null)
            {
                // Index mapping: 0 is white, 1 is light gray #CCCCCC, 2 is dark gray #333333 and 3
                // is the checkerboard.
                viewModel.OverlayBackground = BackgroundBrushes[index];
            }
        }

        /// <summary>
        /// Returns a checkerboard DrawingBrush (8x8 squares alternating white / #CCCCCC).
        /// </summary>
        private static Brush CreateCheckerboardBrush()
        {
            // Each 16x16 tile is filled white, then gray at 0,0 and 8,8. This gives 8-pixel
            // squares alternating across the tiles. Absolute viewport units keep the squares the
            // same size whatever the element's size.
            var brush = new DrawingBrush
            {
                // Checkerboard pattern used by the "transparent" background option
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 16, 16),
                ViewportUnits = BrushMappingMode.Absolute,
                Drawing = new DrawingGroup
                {
                    Children =
                    {
                        new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 16, 16))),
                        new GeometryDrawing(new SolidColorBrush(Color.FromRgb(204, 204, 204)), null, new RectangleGeometry(new Rect(0, 0, 8, 8))),
                        new GeometryDrawing(new SolidColorBrush(Color.FromRgb(204, 204, 204)), null, new RectangleGeometry(new Rect(8, 8, 8, 8)))
                    }
                }
            };
            // Freezing makes the brush read-only, so one static instance can be shared by every
            // window.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Passes the current window size on to the preview settings.
        /// </summary>
        private void SaveWindowSize(object sender, EventArgs e)
        {
            // Only a CdrPreviewWindow sender is handled. Any other sender returns without storing.
            var window = sender as CdrPreviewWindow;
            if (window == null)
            {
                return;
            }
            var size = WindowSizing.GetWindowSize(window);
            // A zero or negative width or height is never passed on, so the stored size is not
            // replaced by an empty one.
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }
            PreviewSettingsStore.SetPageScale(size.Width, size.Height);
        }
        /// <summary>
        /// A button's Tag must be a string index into this array, read by BackgroundButton_Click.
        /// Reordering the array changes what each button shows.
        /// </summary>
        private static readonly Brush[] BackgroundBrushes = new Brush[]
        {
            Brushes.White,
            new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
            new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
            CreateCheckerboardBrush()
        };

        /// <summary>
        /// Closes the window.
        /// </summary>
        private void CloseWindow()
        {
            Close();
        }
    }
}
