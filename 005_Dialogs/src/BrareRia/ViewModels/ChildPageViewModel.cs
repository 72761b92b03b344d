using System;
using System.Collections.Generic;
using System.Windows;
using Prism.Mvvm;
using Prism.Regions;

namespace BrareRia.ViewModels
{
    /// <summary>
    /// The page a container view (Dashboard, Settings, ChildPage) shows: the one registered under the
    /// PageKey navigation parameter, or under the view's own key when none is passed.
    /// </summary>
    internal sealed class ChildPageViewModel : BindableBase, INavigationAware
    {
        private static readonly Dictionary<string, Func<object>> Pages = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase);
        private readonly string defaultKey;
        private string pageKey;
        private object page;

        public ChildPageViewModel(string defaultKey)
        {
            this.defaultKey = defaultKey;
        }

        public string PageKey
        {
            get { return pageKey; }
            private set { SetProperty(ref pageKey, value); }
        }

        public object Page
        {
            get { return page; }
            private set { SetProperty(ref page, value); }
        }

        /// <summary>
        /// Names how the page for a key is made; the composition root registers the pages.
        /// </summary>
        public static void RegisterPage(string key, Func<object> createPage)
        {
            Pages[key] = createPage;
        }

        /// <summary>
        /// The page is made again only when the key changes; a page whose view model takes part in
        /// navigation hears of every visit and every leave.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            string key = navigationContext.Parameters?[nameof(PageKey)] as string ?? defaultKey;
            if (key != PageKey || Page == null)
            {
                PageKey = key;
                Page = Pages.TryGetValue(key, out Func<object> createPage) ? createPage() : null;
            }

            PageViewModel?.OnNavigatedTo(navigationContext);
        }

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            PageViewModel?.OnNavigatedFrom(navigationContext);
        }

        private INavigationAware PageViewModel => (Page as FrameworkElement)?.DataContext as INavigationAware;
    }
}
