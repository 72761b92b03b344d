/*
 * Lists the features held by a `FeatureManager` as cards in `resultsPanel`. The list is narrowed
 * by a text search and by a combo that picks all, enabled or disabled features. Every change of
 * search text or filter, and every toggle click, clears the panel and rebuilds all cards from the
 * manager. Each card's button flips the feature through `SetEnabled`; a guide icon opens the
 * feature's usage link. On load, the window centres on the host window, or on the primary screen
 * if the host's bounds can't be read.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LordaFen.Common;
using LordaFen.Services.FeatureSearch;
using LordaFen.Utils;
using DrareriaInterface;
using DrareriaInterface.Cdr;
using DrareriaShared.UI.Services;

namespace LordaFen.Views
{
    public partial class FeatureMarketWindow : Window
    {
        /// <summary>
        /// Source of the feature list and of enable/disable changes; while it is null,
        /// `ApplyFilter` shows nothing.
        /// </summary>
        private readonly FeatureManager _manager;

        internal FeatureMarketWindow(FeatureManager manager)
        {
            _manager = manager;
            InitializeComponent();
            Loaded += OnWindowLoaded;
            // Selects the first filter entry, which `ShowByFilter` treats as "show all", before
            // the list is first built.
            filterCombo.SelectedIndex = 0;
            ApplyFilter();
            UpdateAccountBanner();
        }

        /// <summary>
        /// Shows the sign-in banner only when no user is logged in; in this file it is evaluated
        /// only at construction.
        /// </summary>
        private void UpdateAccountBanner()
        {
            accountBanner.Visibility = SessionStateMonitor.GetInstance().IsUserLoggedIn()
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>对齐 CoreDraw 宿主：优先定位到 CoreDraw 宿主窗口中心，无宿主时屏幕中心。</summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Falls back to 600×300 when the window has not been measured yet.
            var windowWidth = ActualWidth > 0 ? ActualWidth : 600.0;
            var windowHeight = ActualHeight > 0 ? ActualHeight : 300.0;

            // Uses a zero handle when no locator is available, leaving `GetWindowRect` to decide
            // whether the host rect can be read.
            var handle = CdrServiceLocator.Current?.GetHostWindowHandle() ?? IntPtr.Zero;
            if (HostWindowBridge.GetWindowRect(handle, out var rect))
            {
                var dpi = DpiHelper.GetDpiScale(this);
                var scaleX = Math.Abs(dpi.ScaleX) < 0.001 ? 1.0 : dpi.ScaleX;
                var scaleY = Math.Abs(dpi.ScaleY) < 0.001 ? 1.0 : dpi.ScaleY;
                // The centre is taken in pixels, then divided by the scale. Example: a host
                // spanning x 0–1920 at scale 1.25 gives centre x 768, so a 600-wide window gets
                // `Left` 468.
                var cdrCenterX = (rect.Left + rect.Right) / 2.0 / scaleX;
                var cdrCenterY = (rect.Top + rect.Bottom) / 2.0 / scaleY;
                Left = cdrCenterX - windowWidth / 2.0;
                Top = cdrCenterY - windowHeight / 2.0;
            }
            else
            {
                Left = (SystemParameters.PrimaryScreenWidth - windowWidth) / 2.0;
                Top = (SystemParameters.PrimaryScreenHeight - windowHeight) / 2.0;
            }
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the box is completely empty; each keystroke also
            // rebuilds the list.
            searchPlaceholder.Visibility = string.IsNullOrEmpty(searchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Returns without change while the manager or any of these controls is missing.
            if (_manager == null || resultsPanel == null || filterCombo == null)
            {
                return;
            }

            resultsPanel.Children.Clear();
            // A query that is empty after trimming shows every feature in manager order. Otherwise
            // the search results are shown, along with the alias each one matched.
            var query = (searchBox.Text ?? string.Empty).Trim();

            if (query.Length == 0)
            {
                foreach (var item in _manager.All)
                {
                    if (ShowByFilter(item)) resultsPanel.Children.Add(CreateFeatureCard(item, null));
                }
            }
            else
            {
                var hits = FeatureSearch.Search(query, _manager.All);
                foreach (var hit in hits)
                {
                    if (!ShowByFilter(hit.Item)) continue;
                    // The matched alias is passed on so the card can show why it matched.
                    resultsPanel.Children.Add(CreateFeatureCard(hit.Item, hit.MatchedAlias));
                }
            }
        }

        private void OnFilterChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

        /// <summary>
        /// Index 0, or -1 when nothing is selected, shows everything; index 1 shows enabled
        /// features; any higher index shows only disabled ones.
        /// </summary>
        private bool ShowByFilter(FeatureItem item)
        {
            var filterIndex = filterCombo.SelectedIndex;
            if (filterIndex <= 0)
            {
                return true;
            }

            return filterIndex == 1 ? item.Enabled : !item.Enabled;
        }

        /// <summary>
        /// Builds a three-column row: a 44-wide icon, stretching text, and auto-sized actions.
        /// </summary>
        private UIElement CreateFeatureCard(FeatureItem item, string matchedAlias)
        {
            var grid = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = GlyphIcon.CreateTextGlyph(
                item.Icon,
                (FontFamily)FindResource("lordafenIconTTFi"),
                28);
            TextElement.SetForeground(icon, ThemeManager.Res("AccentColor"));
            icon.VerticalAlignment = VerticalAlignment.Center;

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
            var titleStack = new StackPanel { Orientation = Orientation.Horizontal };
            titleStack.Children.Add(new TextBlock { Text = item.Title, FontSize = 14, Foreground = ThemeManager.Res("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
            // The alias appears after the title in full-width parentheses.
            if (!string.IsNullOrEmpty(matchedAlias))
            {
                titleStack.Children.Add(new TextBlock { Text = "（" + matchedAlias + "）", FontSize = 13, Margin = new Thickness(2, 0, 0, 0), Foreground = ThemeManager.Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
            }

            if (item.Enabled)
            {
                titleStack.Children.Add(new Border
                {
                    Background = ThemeManager.Res("AccentColor"),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = "已启用", FontSize = 11, Foreground = ThemeManager.Res("WindowBackground") }
                });
            }

            // The login badge depends on the session state when the card is built, so it refreshes
            // only on the next rebuild.
            if (item.RequiresLogin && !SessionStateMonitor.GetInstance().IsUserLoggedIn())
            {
                titleStack.Children.Add(new Border
                {
                    Background = ThemeManager.Res("ReplaceActiveSelectionBackgroundBrush"),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = "需登录", FontSize = 11, Foreground = ThemeManager.Res("ReplaceActiveSelectionForegroundBrush") }
                });
            }

            textStack.Children.Add(titleStack);

            if (!string.IsNullOrWhiteSpace(item.Description))
            {
                var desc = new TextBlock
                {
                    Text = item.Description,
                    Margin = new Thickness(0, 3, 0, 0),
                    FontSize = 12,
                    Foreground = ThemeManager.Res("TextSecondary"),
                    TextWrapping = TextWrapping.Wrap
                };
                textStack.Children.Add(desc);
            }

            // The label reflects the current state, and a click inverts it, so clicking an enabled
            // feature disables it. `item.Enabled` is read again at click time.
            var btn = new Button
            {
                Content = item.Enabled ? "已启用" : "启用",
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Padding = new Thickness(12, 4, 12, 4),
                BorderThickness = new Thickness(0)
            };
            ApplyCardButtonStyle(btn, item.Enabled);
            btn.Click += (s, e) =>
            {
                _manager.SetEnabled(item.Id, !item.Enabled);
                // Rebuilding refreshes labels and badges. The clicked card can vanish if the
                // active filter excludes its new state.
                ApplyFilter();
            };

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // The guide button appears only for a non-blank `UsageUrl` and sits to the left of the
            // toggle button.
            if (!string.IsNullOrWhiteSpace(item.UsageUrl))
            {
                actions.Children.Add(CreateGuideButton(item));
            }
            actions.Children.Add(btn);

            Grid.SetColumn(icon, 0);
            Grid.SetColumn(textStack, 1);
            Grid.SetColumn(actions, 2);
            grid.Children.Add(icon);
            grid.Children.Add(textStack);
            grid.Children.Add(actions);

            return grid;
        }

        private Button CreateGuideButton(FeatureItem item)
        {
            var button = new Button
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 10, 0),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "功能介绍",
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Content = new TextBlock
            {
                Text = "\ue9d8",
                FontFamily = (FontFamily)FindResource("lordafenIconTTFi"),
                FontSize = 20,
                Foreground = ThemeManager.Res("ButtonBorderBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Click += (s, e) =>
            {
                try
                {
                    // Shell execution lets the operating system pick the handler for the link; any
                    // failure is reported in a message box instead of propagating.
                    Process.Start(new ProcessStartInfo(item.UsageUrl) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            return button;
        }

        /// <summary>
        /// An enabled feature gets an outlined, transparent button; a disabled one gets a filled
        /// button with the primary text colour as background.
        /// </summary>
        private static void ApplyCardButtonStyle(Button button, bool enabled)
        {
            var btnBorder = ThemeManager.Res("ButtonBorderBrush");
            if (enabled)
            {
                button.Background = Brushes.Transparent;
                button.Foreground = btnBorder;
                button.BorderBrush = btnBorder;
                button.BorderThickness = new Thickness(1);
            }
            else
            {
                button.Background = ThemeManager.Res("TextPrimary");
                button.Foreground = ThemeManager.Res("InputBackground");
                button.BorderThickness = new Thickness(0);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // `DragMove` requires the left button to be down, so it is called only in that state.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
