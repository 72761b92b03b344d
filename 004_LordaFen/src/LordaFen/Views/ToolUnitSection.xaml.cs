/*
 * Renders one open tool as a collapsible card: a header with glyph icon and title, and the unit's
 * content below. Pop-out goes straight to the shared ToolWindowManager. Close and select clicks
 * only invoke the callbacks the host subscribed, passing the unit key. ScheduleScrollIntoView
 * defers scrolling and the highlight fade to Loaded priority.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LordaFen.Utils;

namespace LordaFen.Views
{
    public partial class ToolUnitSection : UserControl
    {
        private readonly ToolPanel _unit;
        private readonly ToolWindowManager _windowManager;
        /// <summary>
        /// Sections start expanded; UpdateCollapsedState applies this flag to the content
        /// visibility and the toggle glyph.
        /// </summary>
        private Boolean _expanded = true;
        private Action<String> _closeRequested;
        private Action<String> _selectRequested;

        internal ToolUnitSection( ToolPanel unit, ToolWindowManager windowManager )
        {
            InitializeComponent();
            _unit          = unit;
            _windowManager = windowManager;

            // 图标
            IconHost.Content    = GlyphIcon.CreateTextGlyph(unit.GetTag(), IconHost.FontFamily, IconHost.FontSize);
            TitleText.Text      = unit.Title;
            // Content is taken from the unit once here; SetContent and ClearContent replace it
            // later.
            ContentHost.Content = unit.GetContent();

            UpdateCollapsedState();
            ActionButton.Click += BtnPopOut;
            CloseButton.Click  += BtnClose;
            SelectButton.Click += BtnSelect;
        }

        /// <summary>订阅选中请求。</summary>
        internal void AddSelectedCallback( Action<String> action )
        {
            _selectRequested += action;
        }

        /// <summary>取消订阅选中请求。</summary>
        internal void RemoveSelectedCallback( Action<String> action )
        {
            _selectRequested -= action;
        }

        /// <summary>订阅关闭请求。</summary>
        internal void AddCloseCallback( Action<String> action )
        {
            _closeRequested += action;
        }

        /// <summary>取消订阅关闭请求。</summary>
        internal void RemoveCloseCallback( Action<String> action )
        {
            _closeRequested -= action;
        }

        /// <summary>获取底层 ToolPanel 。</summary>
        internal ToolPanel GetEntry()
        {
            return _unit;
        }

        public void SetExpanded(Boolean expanded)
        {
            _expanded = expanded;
            UpdateCollapsedState();
        }

        public void SetContent(Object content)
        {
            ContentHost.Content = content;
        }

        public void ClearContent()
        {
            ContentHost.Content = null;
        }

        internal void ScheduleScrollIntoView()
        {
            // Posted at Loaded priority so that BringIntoView runs after a newly inserted section
            // has been laid out.
            Dispatcher.BeginInvoke(new Action(ScrollIntoViewAndHighlight), DispatcherPriority.Loaded);
        }

        // --- Events ---

        private void OnHeaderClick(Object sender, MouseButtonEventArgs e)
        {
            // A header click toggles the same flag that SetExpanded sets, then reapplies it.
            _expanded = !_expanded;
            UpdateCollapsedState();
        }

        private void UpdateCollapsedState()
        {
            ContentHost.Visibility = _expanded ? Visibility.Visible : Visibility.Collapsed;
            ToggleText.Text = _expanded ? "\uE70E" : "\uE70D";
        }

        private void BtnPopOut( Object sender, RoutedEventArgs e )
        {
            _windowManager.PopOutSection( _unit.Key );
        }

        private void BtnClose( Object sender, RoutedEventArgs e )
        {
            // With no subscriber, the null-conditional invoke makes the click do nothing.
            _closeRequested?.Invoke( _unit.Key );
        }

        private void BtnSelect( Object sender, RoutedEventArgs e )
        {
            _selectRequested?.Invoke( _unit.Key );
        }

        private void ScrollIntoViewAndHighlight()
        {
            BringIntoView();
            BorderFader.FadeIn( ContentBorder );
        }
    }
}
