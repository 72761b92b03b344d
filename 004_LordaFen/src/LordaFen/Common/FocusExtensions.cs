/*
 * Provides an attached IsFocused property that moves keyboard focus to an element when the value
 * changes to true. The focus call waits for the element to load, or to become visible if it is
 * loaded but hidden. It then runs the Focus call through the Dispatcher at Input priority. Only a
 * change fires the callback: setting true again while the value is already true does nothing, so
 * it must go back to false before it can refocus.
 */
using System.Windows;
using System.Windows.Threading;

namespace LordaFen.Common
{
    public static class FocusExtensions
    {
        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.RegisterAttached(
                "IsFocused", typeof(bool), typeof(FocusExtensions),
                new UIPropertyMetadata(false, OnIsFocusedChanged));

        public static bool GetIsFocused(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsFocusedProperty);
        }

        public static void SetIsFocused(DependencyObject obj, bool value)
        {
            obj.SetValue(IsFocusedProperty, value);
        }

        private static void OnIsFocusedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is bool)) return;
            // A false value and elements that are not FrameworkElements are ignored.
            if (!(bool)e.NewValue) return;

            var element = d as FrameworkElement;
            if (element == null) return;

            // 延迟到元素真正 Loaded 且 IsVisible 后再 Focus
            if (!element.IsLoaded)
            {
                // The handler starts as null so the delegate can refer to itself and unsubscribe,
                // which makes it fire only once.
                RoutedEventHandler onLoaded = null;
                onLoaded = delegate(object s, RoutedEventArgs args)
                {
                    element.Loaded -= onLoaded;
                    // After Loaded the element is focused directly, without a second visibility
                    // check.
                    FocusWhenVisible(element);
                };
                element.Loaded += onLoaded;
                return;
            }

            if (!element.IsVisible)
            {
                // 对话框不可见时，监听 Visibility 变化
                DependencyPropertyChangedEventHandler onVisibleChanged = null;
                onVisibleChanged = delegate(object s, DependencyPropertyChangedEventArgs args)
                {
                    element.IsVisibleChanged -= onVisibleChanged;
                    FocusWhenVisible(element);
                };
                // One-shot, like the Loaded handler: the first visibility change triggers focus
                // and then detaches.
                element.IsVisibleChanged += onVisibleChanged;
                return;
            }

            FocusWhenVisible(element);
        }

        private static void FocusWhenVisible(FrameworkElement fe)
        {
            // 用 Dispatcher 低优先级确保布局完成
            try
            {
                // BeginInvoke only queues the call, so the try covers the queuing and not an
                // exception thrown later by Focus itself.
                fe.Dispatcher.BeginInvoke(new System.Action(() => fe.Focus()),
                    DispatcherPriority.Input);
            }
            catch
            {
                // 窗口不可聚焦时安全隔离
            }
        }
    }
}
