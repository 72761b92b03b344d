/*
 * Shows or collapses HintElement depending on whether the tracked ScrollViewer still has vertical
 * content below the view. The tracked viewer is the first ScrollViewer found in the visual tree of
 * the associated viewer's Content, or the associated viewer itself when there is none. Loaded,
 * SizeChanged, ScrollChanged and LayoutUpdated each re-check which viewer to track. All of them
 * except LayoutUpdated then recompute visibility. When an inner viewer is tracked, its own
 * ScrollChanged and SizeChanged are routed to the same handlers, so scrolling inside it updates
 * the hint too.
 */
using System;
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LordaFen.Behaviors
{
  ///
  ///     管理滚动提示展示的生命周期。
  ///     目标：
  ///     - 内容不可滚动时隐藏提示
  ///     - 滚动到底部附近时不展示
  ///
  public class ScrollHintBehavior : Behavior<ScrollViewer>
  {
    public static readonly DependencyProperty HintElementProperty =
      DependencyProperty.Register(
        nameof(HintElement),
        typeof(FrameworkElement),
        typeof(ScrollHintBehavior),
        new PropertyMetadata(null));

    /// <summary>
    /// The distance from the bottom, in device-independent units, within which the view counts as
    /// at the bottom; it defaults to 2.
    /// </summary>
    public static readonly DependencyProperty BottomThresholdProperty =
      DependencyProperty.Register(
        nameof(BottomThreshold),
        typeof(double),
        typeof(ScrollHintBehavior),
        new PropertyMetadata(2d));

    /// <summary>
    /// Tracks the inner ScrollViewer found in Content, or the associated viewer when there is none.
    /// The source element is stored so the tree is searched again only when Content changes, or while
    /// no inner viewer has been found in it.
    /// </summary>
    private ScrollViewer _childScrollViewer;
    private DependencyObject _childScrollViewerSourceElement;

    public FrameworkElement HintElement
    {
      get { return (FrameworkElement)GetValue(HintElementProperty); }
      set { SetValue(HintElementProperty, value); }
    }

    public double BottomThreshold
    {
      get { return (double)GetValue(BottomThresholdProperty); }
      set { SetValue(BottomThresholdProperty, value); }
    }

    protected override void OnAttached()
    {
      base.OnAttached();

      // 监听滚动、布局变化以保持提示显示策略一致
      AssociatedObject.Loaded += OnScrollViewerLoaded;
      AssociatedObject.SizeChanged += OnScrollViewerSizeChanged;
      AssociatedObject.ScrollChanged += OnScrollViewerScrollChanged;
      AssociatedObject.LayoutUpdated += OnScrollViewerLayoutUpdated;
    }

    protected override void OnDetaching()
    {
      AssociatedObject.Loaded -= OnScrollViewerLoaded;
      AssociatedObject.ScrollChanged -= OnScrollViewerScrollChanged;
      AssociatedObject.SizeChanged -= OnScrollViewerSizeChanged;
      AssociatedObject.LayoutUpdated -= OnScrollViewerLayoutUpdated;
      // The handlers on the associated viewer are removed above, and this removes the ones on any
      // tracked inner viewer.
      DetachChildScrollViewer();
      base.OnDetaching();
    }

    private void OnScrollViewerLoaded(object sender, RoutedEventArgs e)
    {
      RefreshTrackedScrollViewer();
      UpdateHintVisibility();
    }

    private void OnScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
      RefreshTrackedScrollViewer();
      UpdateHintVisibility();
    }

    private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      RefreshTrackedScrollViewer();
      UpdateHintVisibility();
    }

    private void OnScrollViewerLayoutUpdated(object sender, EventArgs e)
    {
      // LayoutUpdated fires often, so it only refreshes tracking; once an inner viewer is
      // attached, its own events drive the visibility update.
      RefreshTrackedScrollViewer();
    }

    private void UpdateHintVisibility()
    {
      // The fallback covers the time before the first refresh has set a tracked viewer.
      var sv = _childScrollViewer ?? AssociatedObject;
      if (sv == null || HintElement == null) return;

      // 可滚动 = scrollableHeight > 0
      bool scrollable = sv.ScrollableHeight > 0;
      // With ScrollableHeight 300 and the default threshold 2, an offset of 298 counts as near the
      // bottom and hides the hint, while 297 shows it.
      bool nearBottom = sv.VerticalOffset >= (sv.ScrollableHeight - BottomThreshold);

      // Collapsed rather than Hidden, so the hint takes no layout space while it is not shown.
      HintElement.Visibility = (scrollable && !nearBottom) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshTrackedScrollViewer()
    {
      DependencyObject child = TryGetChildSourceObject();
      // The search is skipped when Content is unchanged and either an inner viewer is already
      // tracked or there is no Content to search. When Content exists but only the associated
      // viewer was found, the search runs again on every call.
      if (ReferenceEquals(child, _childScrollViewerSourceElement) && _childScrollViewer != null
          && (child == null || !ReferenceEquals(_childScrollViewer, AssociatedObject)))
      {
        return;
      }

      _childScrollViewerSourceElement = child;

      // Content that is itself a ScrollViewer is matched directly; if no inner viewer is found,
      // the associated viewer is tracked.
      ScrollViewer nextScrollViewer = FindScrollViewer(child) ?? AssociatedObject;
      if (ReferenceEquals(_childScrollViewer, nextScrollViewer))
      {
        return;
      }

      DetachChildScrollViewer();
      AttachChildScrollViewer(nextScrollViewer);
    }

    private void AttachChildScrollViewer(ScrollViewer scrollViewer)
    {
      _childScrollViewer = scrollViewer;
      // The associated viewer's events are already subscribed in OnAttached, so subscribing here
      // again would run every handler twice.
      if (_childScrollViewer == null || ReferenceEquals(_childScrollViewer, AssociatedObject))
      {
        return;
      }

      _childScrollViewer.ScrollChanged += OnScrollViewerScrollChanged;
      _childScrollViewer.SizeChanged += OnScrollViewerSizeChanged;
    }

    private void DetachChildScrollViewer()
    {
      // The associated viewer's handlers are left in place because OnDetaching removes them.
      if (_childScrollViewer == null || ReferenceEquals(_childScrollViewer, AssociatedObject))
      {
        _childScrollViewer = null;
        return;
      }

      _childScrollViewer.ScrollChanged -= OnScrollViewerScrollChanged;
      _childScrollViewer.SizeChanged -= OnScrollViewerSizeChanged;
      _childScrollViewer = null;
    }

    private DependencyObject TryGetChildSourceObject()
    {
      // Content that is not a DependencyObject, such as plain data, returns null, so no inner
      // search happens and the associated viewer is tracked.
      DependencyObject directChild = AssociatedObject.Content as DependencyObject;
      if (directChild != null)
      {
        return directChild;
      }

      return null;
    }

    /// <summary>
    /// Depth-first search in child order that includes the root itself, so the first ScrollViewer
    /// reached wins. It walks only the visual tree, so templated children appear only after
    /// templates are applied, which is why the tracking refresh keeps retrying.
    /// </summary>
    private ScrollViewer FindScrollViewer(DependencyObject root)
    {
      if (root == null)
      {
        return null;
      }

      ScrollViewer directMatch = root as ScrollViewer;
      if (directMatch != null)
      {
        return directMatch;
      }

      int childCount = VisualTreeHelper.GetChildrenCount(root);
      for (int i = 0; i < childCount; i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(root, i);
        ScrollViewer nestedMatch = FindScrollViewer(child);
        if (nestedMatch != null)
        {
          return nestedMatch;
        }
      }

      return null;
    }
  }
}
