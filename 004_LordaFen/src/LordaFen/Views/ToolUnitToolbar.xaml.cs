/*
 * Builds a toolbar with a row of seed tool buttons and a search box whose matches appear in a
 * popup below it. SetToolItems renders the seed buttons, showing only the first eight until the
 * user expands the row, and SetTagged marks individual seeds as starred. SetFeatureItems supplies
 * the searchable features; each text change reruns FeatureSearch, sorts the hits and rebuilds the
 * popup rows, which can be chosen by mouse or by arrow keys and Enter. All user choices leave the
 * control only through five string-keyed callback lists that the host adds and removes through the
 * internal Add/Remove methods. Arrow, Enter and Escape handling is suspended while an input method
 * is composing text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using LordaFen.Services.FeatureSearch;
using LordaFen.Utils;
using SilverUtil;

namespace LordaFen.Views {
    /// <summary>ToolUnit 工具条：内嵌的特性搜索行 + 收藏置顶的工具按钮行。</summary>
    public partial class ToolUnitToolbar : UserControl {
        /// <summary>收藏栏默认收起时展示的工具个数。收藏不足该数时不出现展开/收起入口。</summary>
        private const int SeedFavoriteCollapsedMaxCount = 8;

        /// <summary>
        /// Maps seed key to its button, but only for buttons currently rendered; RenderSeedPanel
        /// clears it, so hidden seeds in a collapsed row have no entry here.
        /// </summary>
        private readonly Dictionary<string, Button> _buttonByKey = new Dictionary<string, Button>();
        /// <summary>
        /// Star state kept separately from the buttons, so stars survive re-rendering and are
        /// reapplied by RefreshSeedStarStates.
        /// </summary>
        private readonly HashSet<string> _starredKeys = new HashSet<string>();
        /// <summary>
        /// Rows in the same order as their borders in resultsPanel, so _highlightIndex indexes
        /// both; it stays empty when the "no match" text is shown.
        /// </summary>
        private readonly List<SearchResultRow> _searchRows = new List<SearchResultRow>();

        private IReadOnlyList<ToolPanel> _seeds = new List<ToolPanel>();
        private IReadOnlyList<FeatureItem> _features = new List<FeatureItem>();
        /// <summary>
        /// Feature ids whose rows get the completed state passed to ToolSearchTagPolicy.Label.
        /// </summary>
        private ISet<string> _completedIds = new HashSet<string>();
        /// <summary>搜索结果的键盘高亮下标，-1 表示无高亮。</summary>
        private int _highlightIndex = -1;
        /// <summary>是否正在输入法组字。</summary>
        private bool _isComposing;
        /// <summary>收藏栏是否展开显示全部工具；默认按 SeedFavoriteCollapsedMaxCount 收起。</summary>
        private bool _favoritePanelExpanded;

        /// <summary>
        /// Callback lists, each taking a tool key or feature id; they start null and every raise
        /// uses ?.Invoke, so raising with no subscribers does nothing.
        /// </summary>
        private Action<string> _enabledSelected;
        private Action<string> _disabledSelected;
        private Action<string> _toolRequested;
        private Action<string> _toolCancelled;
        private Action<string> _toolReset;

        public ToolUnitToolbar() {
            InitializeComponent();
            // The popup is positioned relative to anchorBorder; UpdateSearchResults then widens it
            // and shifts it left to cover the whole toolbar.
            resultsPopup.PlacementTarget = anchorBorder;
            // Composition events are hooked through TextCompositionManager on the box so
            // _isComposing tracks the input method before OnSearchPreviewKeyDown sees keys.
            TextCompositionManager.AddPreviewTextInputStartHandler(searchBox, OnTextInputStart);
            TextCompositionManager.AddPreviewTextInputUpdateHandler(searchBox, OnTextInputUpdate);
            TextCompositionManager.AddPreviewTextInputHandler(searchBox, OnTextInputEnd);
            // Clears a composition flag that would otherwise stay set if focus leaves
            // mid-composition and block arrow keys afterwards.
            searchBox.LostKeyboardFocus += OnSearchTextBoxLostKeyboardFocus;
        }

        /// <summary>
        /// Handlers combine as a multicast delegate; removing one that was never added leaves the
        /// list unchanged.
        /// </summary>
        internal void AddEnabledSelectedHandler(Action<string> handler) {
            _enabledSelected += handler;
        }

        internal void RemoveEnabledSelectedHandler(Action<string> handler) {
            _enabledSelected -= handler;
        }

        internal void AddDisabledSelectedHandler(Action<string> handler) {
            _disabledSelected += handler;
        }

        internal void RemoveDisabledSelectedHandler(Action<string> handler) {
            _disabledSelected -= handler;
        }

        internal void AddToolRequestedHandler(Action<string> handler) {
            _toolRequested += handler;
        }

        internal void RemoveToolRequestedHandler(Action<string> handler) {
            _toolRequested -= handler;
        }

        internal void AddToolCancelledHandler(Action<string> handler) {
            _toolCancelled += handler;
        }

        internal void RemoveToolCancelledHandler(Action<string> handler) {
            _toolCancelled -= handler;
        }

        internal void AddToolResetHandler(Action<string> handler) {
            _toolReset += handler;
        }

        internal void RemoveToolResetHandler(Action<string> handler) {
            _toolReset -= handler;
        }

        /// <summary>
        /// Null is treated as an empty list. The expanded state is reset only when no overflow
        /// exists, so a user who expanded a long row keeps it expanded across updates.
        /// </summary>
        internal void SetToolItems(IReadOnlyList<ToolPanel> seeds) {
            _seeds = seeds ?? new List<ToolPanel>();
            if (_seeds.Count <= SeedFavoriteCollapsedMaxCount) {
                _favoritePanelExpanded = false;
            }
            RenderSeedPanel();
        }

        /// <summary>
        /// Rebuilds all seed buttons from scratch. With 10 seeds and the row collapsed, hasOverflow
        /// is true and only seeds 0 to 7 get buttons; expanded, all 10 do.
        /// </summary>
        private void RenderSeedPanel() {
            _buttonByKey.Clear();

            buttonGrid.Children.Clear();
            bool hasOverflow = _seeds.Count > SeedFavoriteCollapsedMaxCount;
            int visibleSeedCount = hasOverflow && !_favoritePanelExpanded
                ? SeedFavoriteCollapsedMaxCount
                : _seeds.Count;
            for (int i = 0; i < visibleSeedCount; i++) {
                CreateSeedButton(_seeds[i]);
            }

            bool hasSeeds = _seeds.Count > 0;
            // With no seeds both the grid and the toggle are hidden; with seeds the toggle stays
            // visible but is clickable only when there are more than eight.
            buttonGrid.Visibility = hasSeeds ? Visibility.Visible : Visibility.Collapsed;
            expandButton.Content = CreateFavoritePanelToggleContent(_favoritePanelExpanded);
            expandButton.Visibility = hasSeeds ? Visibility.Visible : Visibility.Collapsed;
            expandButton.IsEnabled = hasOverflow;
            // Must run after the buttons are recreated, because the new buttons start without
            // stars.
            RefreshSeedStarStates();
        }

        /// <summary>
        /// The toggle is enabled only when there is overflow, so flipping the flag always changes
        /// how many buttons are shown.
        /// </summary>
        private void OnToggleFavoritePanelClick(object sender, RoutedEventArgs e) {
            _favoritePanelExpanded = !_favoritePanelExpanded;
            RenderSeedPanel();
        }

        /// <summary>
        /// A left click raises the enabled-selected callback with the seed key; the right-click
        /// menu offers help and add-to-toolbar actions for the same key.
        /// </summary>
        private void CreateSeedButton(ToolPanel seed) {
            Button btn = new Button {
                Style = (Style)FindResource("ToolUnitSeedButton"),
                Content = BuildSeedContent(seed),
                ToolTip = seed.Title
            };
            // Flags the button as a panel type when the seed reports no content action.
            ToolbarButtonProps.SetIsPanelType(btn, !seed.HasContentAction());
            btn.Click += (s, e) => _enabledSelected?.Invoke(seed.Key);
            btn.ContextMenu = CreateToolContextMenu(seed.Key);
            // If two seeds share a key, the later button replaces the earlier one here, so star
            // updates reach only the later one although both stay in the grid.
            _buttonByKey[seed.Key] = btn;
            buttonGrid.Children.Add(btn);
        }

        /// <summary>收藏工具栏的收起/展开入口：收起时向右展开箭头，展开时向左收回箭头。</summary>
        private FrameworkElement CreateFavoritePanelToggleContent(bool expanded) {
            FontFamily iconFamily = (FontFamily)FindResource("UnpackToolSwitcherIcon");
            TextBlock leftArrow = new TextBlock {
                Text = expanded ? "\u23F4" : "\u23F5",
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = iconFamily,
                FontSize = 11
            };
            TextBlock label = new TextBlock {
                Text = expanded ? "\u6536\u8D77" : "\u5C55\u5F00",
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("./font/#Source Han Sans CN Medium"),
                FontSize = 11
            };

            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(leftArrow);
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// Only stores the data; results already shown are not refreshed until the next text change
        /// or click in the box.
        /// </summary>
        internal void SetFeatureItems(IReadOnlyList<FeatureItem> features, ISet<string> completedIds) {
            _features = features ?? new List<FeatureItem>();
            _completedIds = completedIds ?? new HashSet<string>();
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e) {
            UpdateSearchResults();
        }

        /// <summary>
        /// Clicking into a box that still holds a query reopens the results, for example after
        /// Escape closed the popup.
        /// </summary>
        private void OnSearchPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (!string.IsNullOrEmpty(searchBox.Text?.Trim())) {
                UpdateSearchResults();
            }
        }

        private void OnSearchPreviewKeyDown(object sender, KeyEventArgs e) {
            // While an input method composes, keys belong to the candidate window, so they are
            // passed through untouched.
            if (_isComposing) {
                return;
            }
            // Keys consumed by the input method arrive as ImeProcessed; the real key is taken from
            // ImeProcessedKey so arrows still work with an input method active.
            Key key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            if (key == Key.Down || key == Key.Up) {
                if (!resultsPopup.IsOpen || _searchRows.Count == 0) {
                    return;
                }
                int step = key == Key.Down ? 1 : -1;
                // SearchSelectionPolicy computes the new index from the current one, the row count
                // and the step; SetSearchHighlight maps any out-of-range result to no highlight.
                SetSearchHighlight(SearchSelectionPolicy.Move(_highlightIndex, _searchRows.Count, step));
                e.Handled = true;
            } else if (key == Key.Enter) {
                // Enter does nothing unless a row is highlighted, so with -1 it does not pick the
                // first row.
                if (!resultsPopup.IsOpen || _highlightIndex < 0 || _highlightIndex >= _searchRows.Count) {
                    return;
                }
                e.Handled = true;
                _searchRows[_highlightIndex].Activate();
            } else if (key == Key.Escape && resultsPopup.IsOpen) {
                resultsPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs on every text change: trims the query, toggles the placeholder, and rebuilds the
        /// popup rows from scratch, dropping any highlight.
        /// </summary>
        private void UpdateSearchResults() {
            string query = searchBox.Text?.Trim() ?? string.Empty;
            placeholderText.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;

            if (string.IsNullOrEmpty(query)) {
                resultsPopup.IsOpen = false;
                return;
            }

            // Position of each seed in the toolbar; with duplicate keys the last index wins.
            Dictionary<string, int> seedOrder = new Dictionary<string, int>();
            for (int i = 0; i < _seeds.Count; i++) {
                seedOrder[_seeds[i].Key] = i;
            }

            IReadOnlyList<FeatureSearchHit> hits = FeatureSearch.Search(query, _features);
            List<FeatureSearchHit> enabledHits = new List<FeatureSearchHit>();
            List<FeatureSearchHit> disabledHits = new List<FeatureSearchHit>();
            foreach (FeatureSearchHit hit in hits) {
                if (hit.Item.Enabled) {
                    enabledHits.Add(hit);
                } else {
                    disabledHits.Add(hit);
                }
            }

            // Enabled hits follow toolbar order; hits not on the toolbar sort last. OrderBy is
            // stable, so ties keep FeatureSearch's order: with seeds [A, B] and hits X, B, A the
            // result is A, B, X.
            var enabled = enabledHits
                .OrderBy(r => seedOrder.TryGetValue(r.Item.Id, out int order) ? order : int.MaxValue)
                .ToList();
            // Disabled hits always come after all enabled ones, grouped by the sort key
            // ToolSearchTagPolicy gives for their login requirement, again keeping search order
            // within a group.
            var disabled = disabledHits
                .OrderBy(r => ToolSearchTagPolicy.DisabledSortOrder(r.Item.RequiresLogin))
                .ToList();

            resultsPanel.Children.Clear();
            _searchRows.Clear();
            _highlightIndex = -1;

            if (enabled.Count == 0 && disabled.Count == 0) {
                TextBlock empty = new TextBlock {
                    Text = "无匹配的工具",
                    FontFamily = new FontFamily("./font/#Source Han Sans CN Medium"),
                    FontSize = 12,
                    Padding = new Thickness(8, 6, 8, 6)
                };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                resultsPanel.Children.Add(empty);
            } else {
                foreach (var hit in enabled) AppendSearchRow(hit);
                foreach (var hit in disabled) AppendSearchRow(hit);
            }

            // 弹层与整个工具条等宽，并左移到工具条左缘。
            double placementWidth = anchorBorder.TransformToAncestor(this).Transform(new Point(0, 0)).X;
            resultsPopup.Width = ActualWidth;
            resultsPopup.HorizontalOffset = -placementWidth;

            // Opening is queued at Background priority, so it happens after the dispatcher's
            // higher-priority work such as layout of the new rows.
            Dispatcher.BeginInvoke((Action)(() => {
                resultsPopup.IsOpen = true;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>构建一行搜索结果（只构建不入队）。</summary>
        private SearchResultRow BuildSearchRow(FeatureSearchHit hit) {
            FontFamily iconFamily = (FontFamily)FindResource("UnpackToolSwitcherIcon");
            // Completion is read at build time, so later changes to the set show only after the
            // rows are rebuilt.
            bool completed = _completedIds.Contains(hit.Item.Id);

            FrameworkElement icon = GlyphIcon.CreateTextGlyph(hit.Item.Icon, iconFamily, 13);
            icon.VerticalAlignment = VerticalAlignment.Center;

            TextBlock nameText = new TextBlock {
                Text = hit.Item.Title,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                FontFamily = new FontFamily("./font/#Source Han Sans CN Medium"),
                FontSize = 12,
                MaxWidth = 88,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            StackPanel aliasPanel = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            aliasPanel.Children.Add(nameText);

            // When the hit came from an alias, the alias is shown in parentheses after the title,
            // trimmed at 92 units.
            if (!string.IsNullOrEmpty(hit.MatchedAlias)) {
                TextBlock aliasHint = new TextBlock {
                    Text = $"({hit.MatchedAlias})",
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("./font/#Source Han Sans CN Medium"),
                    FontSize = 11,
                    MaxWidth = 92,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                aliasHint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                aliasPanel.Children.Add(aliasHint);
            }

            // 行尾按钮：可用工具不响应点击；不可用工具可点击。
            Button qrButton = new Button {
                Content = "\ue6d3",
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = iconFamily,
                FontSize = 16,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0)
            };
            // For enabled tools the end button ignores hit tests, so clicks on it reach the row
            // border and activate the row; for disabled tools it raises the tool-requested
            // callback instead.
            if (hit.Item.Enabled) {
                qrButton.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
                qrButton.IsHitTestVisible = false;
            } else {
                qrButton.SetResourceReference(Control.ForegroundProperty, "IconPrimaryBrush");
                qrButton.Cursor = Cursors.Hand;
                qrButton.Click += (s, e) => _toolRequested?.Invoke(hit.Item.Id);
            }

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Columns: icon, title/alias, optional badge, a star column that takes the leftover
            // width, and the end button, which is thus pushed to the right edge.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumn(aliasPanel, 1);
            Grid.SetColumn(qrButton, 4);

            row.Children.Add(icon);
            row.Children.Add(aliasPanel);

            // The badge text depends on the login requirement, the current login state and
            // completion; a null label means no badge.
            string tag = ToolSearchTagPolicy.Label(hit.Item.RequiresLogin, SessionStateMonitor.GetInstance().IsUserLoggedIn(), completed);
            if (tag != null) {
                TextBlock tagText = new TextBlock {
                    Text = tag,
                    FontFamily = new FontFamily("./font/#Source Han Sans CN Medium"),
                    FontSize = 9
                };
                tagText.SetResourceReference(TextBlock.ForegroundProperty, "TextBadgeBrush");
                Border tagBadge = new Border {
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = tagText
                };
                tagBadge.SetResourceReference(Border.BackgroundProperty, "BadgeSurfaceBrush");
                Grid.SetColumn(tagBadge, 2);
                row.Children.Add(tagBadge);
            }

            row.Children.Add(qrButton);

            Border rowBorder = new Border {
                Child = row,
                Padding = new Thickness(8, 5, 8, 5),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            // Foreground is inherited, so setting it on the border colours the title text; the
            // alias and badge set their own brushes.
            rowBorder.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            // Enter, mouse release and any other caller all go through this closure, so every
            // activation path behaves the same.
            var entry = new SearchResultRow(rowBorder, () => ActivateSearchResult(hit.Item));
            // Hover moves the keyboard highlight to this row, keeping mouse and arrow-key
            // selection in one state.
            rowBorder.MouseEnter += (s, e) => SearchRowMouseEnter(entry);
            rowBorder.MouseLeftButtonUp += (s, e) => entry.Activate();

            return entry;
        }

        /// <summary>构建一行搜索结果并加入搜索面板。</summary>
        private void AppendSearchRow(FeatureSearchHit hit) {
            SearchResultRow entry = BuildSearchRow(hit);
            _searchRows.Add(entry);
            resultsPanel.Children.Add(entry.Row);
        }

        private void ActivateSearchResult(FeatureItem item) {
            resultsPopup.IsOpen = false;
            // Clearing the text fires OnSearchTextChanged, which shows the placeholder and runs
            // the empty-query path; the callback runs after that.
            searchBox.Text = string.Empty;

            if (item.Enabled) {
                _enabledSelected?.Invoke(item.Id);
            } else {
                _disabledSelected?.Invoke(item.Id);
            }
        }

        private void SearchRowMouseEnter(SearchResultRow entry) {
            // IndexOf returns -1 for a row from an earlier result set that is no longer in the
            // list, and such rows are ignored.
            int index = _searchRows.IndexOf(entry);
            if (index >= 0) {
                SetSearchHighlight(index);
            }
        }

        /// <summary>
        /// Both keyboard and mouse use this single method to move the highlight; repeating the
        /// current index returns early without touching any row.
        /// </summary>
        private void SetSearchHighlight(int index) {
            if (index < 0 || index >= _searchRows.Count) {
                index = -1;
            }
            if (index == _highlightIndex) {
                return;
            }
            if (_highlightIndex >= 0 && _highlightIndex < _searchRows.Count) {
                // Assigning Transparent replaces the hover resource reference on the old row.
                _searchRows[_highlightIndex].Row.Background = Brushes.Transparent;
            }
            _highlightIndex = index;
            if (index >= 0) {
                FrameworkElement row = _searchRows[index].Row;
                row.SetResourceReference(Border.BackgroundProperty, "RowHoverBrush");
                // Scrolls the row into view if the results list is inside a scrolling container,
                // so arrow keys can reach rows past the visible area.
                row.BringIntoView();
            }
        }

        private FrameworkElement BuildSeedContent(ToolPanel seed) {
            FontFamily iconFamily = (FontFamily)FindResource("UnpackToolSwitcherIcon");

            // The button icon is a glyph built from the seed's tag value in the toolbar icon font.
            FrameworkElement icon = GlyphIcon.CreateTextGlyph(seed.GetTag(), iconFamily, 12);
            icon.VerticalAlignment = VerticalAlignment.Center;

            TextBlock label = new TextBlock {
                Text = GetSeedShortLabel(seed.Title),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                FontFamily = new FontFamily("./font/#Source Han Sans CN Medium"),
                FontSize = 10
            };

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(label, 1);

            row.Children.Add(icon);
            row.Children.Add(label);
            return row;
        }

        /// <summary>按钮短标签：超过 4 个字符时截取前 4 个字符。</summary>
        private static string GetSeedShortLabel(string title) {
            if (string.IsNullOrEmpty(title) || title.Length <= 4) {
                return title;
            }
            return title.Substring(0, 4);
        }

        /// <summary>刷新单个工具的星标状态。</summary>
        internal void SetTagged(string key, bool starred) {
            if (starred) {
                _starredKeys.Add(key);
            } else {
                _starredKeys.Remove(key);
            }
            if (_buttonByKey.TryGetValue(key, out Button btn)) {
                SetButtonStar(btn, starred);
            }
        }

        /// <summary>工具右键菜单：查看工具介绍 + 加入工具栏。</summary>
        private ContextMenu CreateToolContextMenu(string key) {
            ContextMenu menu = new ContextMenu();

            MenuItem helpItem = new MenuItem { Header = "查看工具介绍" };
            helpItem.SetResourceReference(Control.ForegroundProperty, "SidebarActionForegroundBrush");
            // The help item reuses the disabled-selected callback, and the add item the
            // tool-requested callback, both with the seed key.
            helpItem.Click += (s, e) => _disabledSelected?.Invoke(key);
            menu.Items.Add(helpItem);

            MenuItem moveItem = new MenuItem { Header = "加入工具栏" };
            moveItem.Click += (s, e) => _toolRequested?.Invoke(key);
            menu.Items.Add(moveItem);

            return menu;
        }

        private void RefreshSeedStarStates() {
            foreach (KeyValuePair<string, Button> kv in _buttonByKey) {
                SetButtonStar(kv.Value, _starredKeys.Contains(kv.Key));
            }
        }

        /// <summary>
        /// A starred button gets a glyph string in its Tag; an unstarred one has Tag cleared to
        /// null.
        /// </summary>
        private static void SetButtonStar(Button button, bool star) {
            button.Tag = star ? "\ue788" : null;
        }

        // ---------- 搜索框 TextInput 处理 ---------- //
        // 输入法组字期间不处理方向键、回车与 Esc。
        private void OnTextInputStart(object sender, TextCompositionEventArgs e) {
            _isComposing = true;
        }

        private void OnTextInputUpdate(object sender, TextCompositionEventArgs e) {
            _isComposing = true;
        }

        /// <summary>
        /// The final text input ends the composition and re-enables key handling.
        /// </summary>
        private void OnTextInputEnd(object sender, TextCompositionEventArgs e) {
            _isComposing = false;
        }

        private void OnSearchTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            _isComposing = false;
        }

        /// <summary>搜索结果行及其激活动作。</summary>
        private sealed class SearchResultRow {
            private readonly Action _onInvoke;

            public SearchResultRow(Border row, Action onInvoke) {
                Row = row;
                _onInvoke = onInvoke;
            }

            public Border Row { get; }

            public void Activate() {
                _onInvoke();
            }
        }
    }
}
