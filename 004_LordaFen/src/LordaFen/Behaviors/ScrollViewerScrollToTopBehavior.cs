/*
 * Scrolls a ScrollViewer back to the top whenever its attached trigger value changes; the new
 * value itself is never read.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LordaFen.Behaviors
{
  public static class ScrollViewerScrollToTopBehavior
  {
    /// <summary>
    /// Setting a value equal to the current one raises no change, so a trigger must take a
    /// different value each time it should scroll.
    /// </summary>
    public static readonly DependencyProperty ScrollToTopTriggerProperty =
      DependencyProperty.RegisterAttached(
        "ScrollToTopTrigger",
        typeof(object),
        typeof(ScrollViewerScrollToTopBehavior),
        new PropertyMetadata(null, OnScrollToTopTriggerChanged));

    public static object GetScrollToTopTrigger(DependencyObject obj)
    {
      return obj.GetValue(ScrollToTopTriggerProperty);
    }

    public static void SetScrollToTopTrigger(DependencyObject obj, object value)
    {
      obj.SetValue(ScrollToTopTriggerProperty, value);
    }

    private static void OnScrollToTopTriggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var scrollViewer = d as ScrollViewer;
      if (scrollViewer == null) return;

      // Queued at Loaded priority, so it runs after pending binding and render work and resets the
      // offset against the updated content.
      scrollViewer.Dispatcher.BeginInvoke(new Action(() =>
      {
        // 兼容虚拟化容器：滚动 offset 重置为 0
        if (scrollViewer.VerticalOffset != 0)
        {
          scrollViewer.ScrollToVerticalOffset(0);
        }
      }), System.Windows.Threading.DispatcherPriority.Loaded);
    }
  }
}
