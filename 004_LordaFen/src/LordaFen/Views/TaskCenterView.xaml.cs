/*
 * Task center panel bound to the shared TaskListViewModel singleton. A toolbox text message is
 * treated as a task id: the matching card is found case-insensitively, scrolled into view and
 * focused, with the work deferred to Loaded priority so item containers exist. A wheel handler
 * attached to the whole panel chooses which ScrollViewer to move. Changes to IsTaskCenterOpen on
 * the TaskCenterState singleton reset the top area. One help-overlay handler closes the overlay,
 * and another marks clicks on the help content as handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System;
using LordaFen.Common;
using LordaFen.ViewModels.Tasks;

namespace LordaFen.Views
{
    /// <summary>任务中心主面板 — code-behind。</summary>
    public partial class TaskCenterView : UserControl
    {
        public TaskCenterView()
        {
            InitializeComponent();
            DataContext = TaskListViewModel.GetInstance();
            // 监听工具箱消息
            ToolboxMessenger.Current.Register<TextHolder>(this, OnToolboxReveal, false);
            TaskCenterState.GetInstance().PropertyChanged += OnHomePropertyChanged;
            // Registered with handledEventsToo set to true, so the wheel is seen even when an
            // inner control already marked it handled; as a Preview event it reaches this panel
            // before its children.
            AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler(OnTaskPanelMouseWheel), true);
        }

        private void OnToolboxReveal(TextHolder msg)
        {
            // Null messages and blank text are ignored; the text itself is used as the task id.
            if (msg == null || string.IsNullOrWhiteSpace(msg.GetText())) return;
            // 排到 Loaded level 做，让 ItemsControl 重新生成容器以免 ContainerFromItem 返回 null
            Dispatcher.BeginInvoke(new Action(() => FocusTaskCardInternal(msg.GetText())), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void FocusTaskCardInternal(string taskId)
        {
            try
            {
                var vm = DataContext as TaskListViewModel;
                var tasks = vm?.Tasks;
                if (tasks == null) return;
                // Takes the first task whose id matches, ignoring case; an unknown id does
                // nothing.
                var item = tasks.FirstOrDefault(x => string.Equals(x.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
                if (item == null) return;
                TaskList.UpdateLayout();
                var container = TaskList.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                // If the container is still missing, one more attempt is queued at Loaded
                // priority; if that also fails, the card is simply not focused.
                if (container == null)
                {
                    // 兜底：容器尚未生成时稍后再试
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var container2 = TaskList.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                        if (container2 != null) { container2.BringIntoView(); container2.Focus(); }
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                    return;
                }
                container.BringIntoView();
                container.Focus();
            }
            catch { }
        }

        private void OnTaskPanelMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                if (e == null) return;
                int delta = e.Delta;
                if (delta == 0) return;

                ScrollViewer target = null;
                // Order of preference: the list viewer, then the top viewer, each only when
                // visible and able to scroll; otherwise the nearest scrollable ancestor of the
                // event source, then of the panel itself.
                if (ListScrollViewer != null && ListScrollViewer.IsVisible && ListScrollViewer.ScrollableHeight > 0)
                {
                    target = ListScrollViewer;
                }
                else if (TopScrollViewer != null && TopScrollViewer.IsVisible && TopScrollViewer.ScrollableHeight > 0)
                {
                    target = TopScrollViewer;
                }
                else
                {
                    // 深层嵌套兜底：先按事件源寻找最近的 ScrollViewer
                    ScrollViewer scroll = target ?? TopScrollViewer;
                    // target is always null here, so TopScrollViewer is the viewer excluded from
                    // the ancestor search.
                    target = FindScrollableAncestor(e.OriginalSource as DependencyObject, scroll)
                        ?? FindScrollableAncestor(this, scroll);
                }

                if (target == null || target.ScrollableHeight <= 0)
                {
                    return;
                }

                // A wheel notch of +120 moves the offset up by 40, and the result is clamped to
                // the range 0 through ScrollableHeight.
                double next = target.VerticalOffset - (delta / 3.0);
                if (next < 0) next = 0;
                if (next > target.ScrollableHeight) next = target.ScrollableHeight;

                // When the clamped offset barely moves, as at either end, the event is left
                // unhandled so other handlers can still use it.
                if (Math.Abs(next - target.VerticalOffset) < 0.1)
                {
                    return;
                }

                target.ScrollToVerticalOffset(next);
                e.Handled = true;
            }
            catch { }
        }

        private static ScrollViewer FindScrollableAncestor(DependencyObject start, ScrollViewer exclude)
        {
            DependencyObject node = start;
            while (node != null)
            {
                var scroll = node as ScrollViewer;
                if (scroll != null && scroll != exclude && scroll.ScrollableHeight > 0)
                {
                    return scroll;
                }

                // VisualTreeHelper.GetParent throws for non-visual elements such as a Run, so a
                // failed or null visual parent falls back to the logical parent.
                DependencyObject parent = null;
                try
                {
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(node);
                }
                catch { }
                if (parent == null)
                {
                    try
                    {
                        parent = LogicalTreeHelper.GetParent(node);
                    }
                    catch { }
                }
                node = parent;
            }

            return null;
        }

        private void OnHelpOverlayBackgroundClick(object sender, MouseButtonEventArgs e)
        {
            TaskListViewModel.GetInstance().IsHelpOpen = false;
        }

        private void OnHelpContentClick(object sender, MouseButtonEventArgs e)
        {
            // 阻止帮助面板内点击穿透到背景遮罩，避免误关
            e.Handled = true;
        }

        private void OnHomePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e == null || e.PropertyName != nameof(TaskCenterState.IsTaskCenterOpen))
            {
                return;
            }

            // Deferred to Loaded priority so the scroll reset runs after the open or close has
            // been laid out.
            Dispatcher.BeginInvoke((Action)OnTaskCenterVisibilityChanged, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void OnTaskCenterVisibilityChanged()
        {
            if (TopScrollViewer == null)
            {
                return;
            }
            // Runs on every change of IsTaskCenterOpen, both showing and hiding, and resets the
            // top area to its start.
            TopScrollViewer.ScrollToTop();
        }
    }
}
