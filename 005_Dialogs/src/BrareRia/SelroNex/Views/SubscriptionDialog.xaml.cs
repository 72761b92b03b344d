/*
 * Shows a side-by-side comparison of subscription plans, built entirely in code from the view
 * model's Columns list rather than from XAML templates. The constructor creates the view model
 * from the given service and wires two triggers, the window's Loaded event and the view model's
 * load-completed callback. Both triggers call RebuildRows, which discards the whole table and
 * draws it again. RebuildRows adds a current-plan caption, then a bordered grid whose first column
 * holds feature labels and whose other columns hold one plan each. Buttons in the last grid row
 * either call into the view model to open the subscription page or open a support dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Services;
using BrareRia.SelroNex.ViewModels;
using MaterialDesignThemes.Wpf;

namespace BrareRia.SelroNex.Views
{
    /// <summary>
    /// 订阅方案对比对话框。
    /// </summary>
    internal sealed partial class SubscriptionDialog : SelroNexDialogBase
    {
        /// <summary>
        /// Created once per dialog and read by every builder method; its Columns list sets both the
        /// number of plan columns and what each cell shows.
        /// </summary>
        private readonly SubscriptionDialogViewModel _viewModel;

        public SubscriptionDialog(ISelroNexService selroNexService)
        {
            // Must run first so that RowsPanel exists before either trigger can call RebuildRows.
            InitializeComponent();
            _viewModel = new SubscriptionDialogViewModel(selroNexService);
            DataContext = _viewModel;
            _viewModel.AddLoadCompleted(ViewModel_LoadCompleted);
            Loaded += SubscriptionDialog_Loaded;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ContactSupportButton_Click(object sender, RoutedEventArgs e)
        {
            // Shown modally with this dialog as owner, so the comparison window stays blocked
            // until the support dialog closes.
            new SupportContactDialog { Owner = this }.ShowDialog();
        }

        private async void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            // Handles clicks from buttons made by CreateActionButton; a sender that is not a
            // Button is ignored.
            var button = sender as Button;
            if (button == null)
            {
                return;
            }

            // Disabling the button while the page opens stops repeated clicks from starting
            // overlapping calls; the finally block turns it back on even if the call throws.
            button.IsEnabled = false;
            try
            {
                await _viewModel.OpenSubscriptionPageAsync();
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async void RefreshPaymentStatusButton_Click(object sender, RoutedEventArgs e)
        {
            // Only reloads the plans; nothing is redrawn here, so new data shows up only when the
            // load-completed handler registered in the constructor runs.
            await _viewModel.LoadPlansAsync();
        }

        private void RebuildRows()
        {
            // Clearing first makes the method repeatable, so Loaded and load completion can both
            // call it without stacking duplicate tables. With no plans the panel stays empty and
            // no caption is shown.
            RowsPanel.Children.Clear();
            if (_viewModel.Columns.Count == 0)
            {
                return;
            }

            RowsPanel.Children.Add(BuildCurrentPlanHeader());
            FrameworkElement table = BuildComparisonTable();
            table.Margin = new Thickness(0, 12, 0, 0);
            RowsPanel.Children.Add(table);
        }

        private FrameworkElement BuildCurrentPlanHeader()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(CreateText(ResourceStrings.Get(-1226129145), 12, ResourceStrings.Get(-1226128970), null));

            TextBlock planName = CreateText(_viewModel.CurrentPlanName, 13, ResourceStrings.Get(-1226129096), FontWeights.SemiBold);
            planName.Margin = new Thickness(8, 0, 0, 0);
            panel.Children.Add(planName);
            return panel;
        }

        private FrameworkElement BuildComparisonTable()
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };
            card.SetResourceReference(Border.BackgroundProperty, ResourceStrings.Get(-1226129118));
            card.SetResourceReference(Border.BorderBrushProperty, ResourceStrings.Get(-1226129072));

            var grid = new Grid();
            // Column 0 is a fixed 150px label column; each plan then gets an equal star share of
            // the remaining width, so plan i lands in grid column i + 1.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            for (int i = 0; i < _viewModel.Columns.Count; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            // A 78px header row, eleven 38px feature rows and a 60px action row make 13 rows in
            // all; the loop count must match the number of AddFeatureRow calls below and the
            // highlight's row span of 13.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(78) });
            for (int i = 0; i < 11; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });
            }
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

            // Takes the first plan flagged IsCurrent and ignores any later ones; -1 means no
            // highlight. Example: with three plans where the second is current, currentIndex is 1
            // and the highlight goes in grid column 2.
            int currentIndex = -1;
            for (int i = 0; i < _viewModel.Columns.Count; i++)
            {
                if (_viewModel.Columns[i].IsCurrent)
                {
                    currentIndex = i;
                    break;
                }
            }

            if (currentIndex >= 0)
            {
                // Added before any cell so it is drawn behind them, tinting the current plan's
                // column from the header down through the action row.
                var highlight = new Border();
                highlight.SetResourceReference(Border.BackgroundProperty, ResourceStrings.Get(-1226129025));
                Grid.SetColumn(highlight, currentIndex + 1);
                Grid.SetRow(highlight, 0);
                Grid.SetRowSpan(highlight, 13);
                grid.Children.Add(highlight);
            }

            for (int i = 0; i < _viewModel.Columns.Count; i++)
            {
                AddPlanHeader(grid, i + 1, _viewModel.Columns[i]);
            }

            // Starts below the header row; after eleven post-increments row is 12, the last row's
            // index, which AddActionRow fills. Each call pairs a label with a factory that builds
            // one cell per plan.
            int row = 1;
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226129046), CellFactory1);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226128741), CellFactory2);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226128754), CellFactory3);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226128707), CellFactory4);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226128730), CellFactory5);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226128681), CellFactory6);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226128694), CellFactory7);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226128649), CellFactory8);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226128664), CellFactory9);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226165019), CellFactory10);
            AddFeatureRow(grid, row++, ResourceStrings.Get(-1226128873), CellFactory11);
            AddActionRow(grid, row);

            card.Child = grid;
            return card;
        }

        private void AddPlanHeader(Grid grid, int column, PlanSummary plan)
        {
            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var titleLine = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            titleLine.Children.Add(CreateText(plan.Name, 15, ResourceStrings.Get(-1226129096), FontWeights.SemiBold));

            // Only the current plan gets a badge beside its name.
            if (plan.IsCurrent)
            {
                var badge = new Border
                {
                    Margin = new Thickness(6, 0, 0, 0),
                    Padding = new Thickness(7, 1, 7, 1),
                    CornerRadius = new CornerRadius(8),
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.SetResourceReference(Border.BackgroundProperty, ResourceStrings.Get(-1226175283));
                badge.Child = CreateText(ResourceStrings.Get(-1226128888), 10, ResourceStrings.Get(-1226115916), null);
                titleLine.Children.Add(badge);
            }

            content.Children.Add(titleLine);

            TextBlock price = CreateText(plan.GetYearlyPriceText(), 20, ResourceStrings.Get(-1226175283), FontWeights.Bold);
            price.Margin = new Thickness(0, 6, 0, 0);
            price.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(price);

            // The bottom-only border draws the divider under the header row; the same brush key is
            // used for feature cells and the card outline.
            var cell = new Border
            {
                Padding = new Thickness(8, 0, 8, 0),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            cell.SetResourceReference(Border.BorderBrushProperty, ResourceStrings.Get(-1226129072));
            cell.Child = content;
            Grid.SetRow(cell, 0);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        private void AddFeatureRow(Grid grid, int row, string label, Func<PlanSummary, UIElement> cellFactory)
        {
            // Label cell in column 0; its 18px left padding indents labels from the card edge.
            var labelCell = new Border
            {
                Padding = new Thickness(18, 0, 8, 0),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            labelCell.SetResourceReference(Border.BorderBrushProperty, ResourceStrings.Get(-1226129072));

            TextBlock labelText = CreateText(label, 12, ResourceStrings.Get(-1226128835), null);
            labelText.HorizontalAlignment = HorizontalAlignment.Left;
            labelCell.Child = labelText;
            Grid.SetRow(labelCell, row);
            Grid.SetColumn(labelCell, 0);
            grid.Children.Add(labelCell);

            // Calls the factory once per plan in Columns order, so cell i always lines up with
            // header i in grid column i + 1.
            for (int i = 0; i < _viewModel.Columns.Count; i++)
            {
                var cell = new Border
                {
                    Padding = new Thickness(8, 0, 8, 0),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                cell.SetResourceReference(Border.BorderBrushProperty, ResourceStrings.Get(-1226129072));

                UIElement value = cellFactory(_viewModel.Columns[i]);
                // Only a FrameworkElement has alignment properties; any other UIElement is placed
                // as returned, under the Border's default layout.
                var element = value as FrameworkElement;
                if (element != null)
                {
                    element.HorizontalAlignment = HorizontalAlignment.Center;
                    element.VerticalAlignment = VerticalAlignment.Center;
                }

                cell.Child = value;
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, i + 1);
                grid.Children.Add(cell);
            }
        }

        private void AddActionRow(Grid grid, int row)
        {
            // The label column of the action row holds only an empty text.
            AddCell(grid, row, 0, CreateText(string.Empty, 12, ResourceStrings.Get(-1226128970), null));

            for (int i = 0; i < _viewModel.Columns.Count; i++)
            {
                PlanSummary plan = _viewModel.Columns[i];
                UIElement action;
                // Checks run in a fixed order and the first match wins: the current plan shows the
                // same caption text as the line above the table, trial plans get a contact-support
                // button, non-owners then get plain text, upgradable plans get an upgrade button,
                // and anything else falls back to contact support. Because the trial check comes
                // before the owner check, non-owners can still reach support from a trial column.
                if (plan.IsCurrent)
                {
                    action = CreateText(ResourceStrings.Get(-1226129145), 12, ResourceStrings.Get(-1226128970), null);
                }
                else if (plan.IsTrialPlan())
                {
                    action = CreateActionButton(ResourceStrings.Get(-1226160479), null, ContactSupportButton_Click);
                }
                else if (!_viewModel.IsOwner)
                {
                    action = CreateText(ResourceStrings.Get(-1226128859), 12, ResourceStrings.Get(-1226128970), null);
                }
                else if (plan.IsUpgradable())
                {
                    action = CreateActionButton(ResourceStrings.Get(-1226175074), plan, UpgradeButton_Click);
                }
                else
                {
                    action = CreateActionButton(ResourceStrings.Get(-1226160479), null, ContactSupportButton_Click);
                }

                AddCell(grid, row, i + 1, action);
            }
        }

        private static Button CreateActionButton(string text, PlanSummary plan, RoutedEventHandler onClick)
        {
            // The style is fetched once from application resources with FindResource, which throws
            // if the key is missing, unlike the SetResourceReference calls used elsewhere. Tag
            // holds the plan, or null for support buttons.
            var button = new Button
            {
                Content = text,
                Width = 104,
                Height = 34,
                FontSize = 13,
                Tag = plan,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)Application.Current.FindResource(ResourceStrings.Get(-1226128810))
            };
            button.Click += onClick;
            return button;
        }

        private static void AddCell(Grid grid, int row, int column, UIElement content)
        {
            // Unlike feature cells these have no bottom border, so the action row ends the table
            // without a divider line.
            var cell = new Border
            {
                Padding = new Thickness(8, 0, 8, 0)
            };

            var element = content as FrameworkElement;
            if (element != null)
            {
                element.HorizontalAlignment = HorizontalAlignment.Center;
                element.VerticalAlignment = VerticalAlignment.Center;
            }

            cell.Child = content;
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        private static TextBlock CreateText(string text, double fontSize, string foregroundKey, FontWeight? fontWeight)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A null weight leaves the TextBlock's default or inherited weight in place.
            if (fontWeight.HasValue)
            {
                textBlock.FontWeight = fontWeight.Value;
            }

            // Linking the foreground by resource key lets the color follow if the resource under
            // that key is replaced at runtime.
            textBlock.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
            return textBlock;
        }

        private static UIElement CreateValueText(string text)
        {
            // Plain 13pt text with the same foreground key as plan names.
            return CreateText(text, 13, ResourceStrings.Get(-1226129096), null);
        }

        /// <summary>
        /// Stacks the value above a 10pt note, both centered with a 1px gap; the note color comes
        /// from the caller while the value uses the plan-name key.
        /// </summary>
        private static UIElement CreateStackedText(string value, string note, string noteForegroundKey, double valueFontSize)
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            TextBlock valueText = CreateText(value, valueFontSize, ResourceStrings.Get(-1226129096), null);
            valueText.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(valueText);

            TextBlock noteText = CreateText(note, 10, noteForegroundKey, null);
            noteText.HorizontalAlignment = HorizontalAlignment.Center;
            noteText.Margin = new Thickness(0, 1, 0, 0);
            panel.Children.Add(noteText);
            return panel;
        }

        private static UIElement CreateCheckIcon()
        {
            return CreateIcon(PackIconKind.Check, ResourceStrings.Get(-1226175283), 16);
        }

        private static UIElement CreateCrossIcon()
        {
            return CreateIcon(PackIconKind.Close, ResourceStrings.Get(-1226120731), 13);
        }

        private static UIElement CreateCrossWithNote(string note)
        {
            // Uses the same 13px cross as CreateCrossIcon, followed 4px later by a 10pt note in
            // the same color key as the current-plan caption.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { CreateIcon(PackIconKind.Close, ResourceStrings.Get(-1226120731), 13) }
            };

            TextBlock noteText = CreateText(note, 10, ResourceStrings.Get(-1226128970), null);
            noteText.Margin = new Thickness(4, 0, 0, 0);
            noteText.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(noteText);
            return panel;
        }

        private static PackIcon CreateIcon(PackIconKind kind, string foregroundKey, double size)
        {
            // Width and Height both take size, so icons stay square; check icons are 16px and
            // crosses 13px.
            var icon = new PackIcon
            {
                Kind = kind,
                Width = size,
                Height = size,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            icon.SetResourceReference(Control.ForegroundProperty, foregroundKey);
            return icon;
        }

        private void ViewModel_LoadCompleted(object sender, EventArgs e)
        {
            // Runs once the view model finishes loading, so the whole table is redrawn from the
            // new Columns.
            RebuildRows();
        }

        private void SubscriptionDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Also redraws on Loaded, so the table appears even if loading finished before the
            // window was shown; because RebuildRows clears first, the second call does no harm.
            RebuildRows();
        }
    }
}
