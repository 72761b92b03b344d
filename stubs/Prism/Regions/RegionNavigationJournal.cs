// Stand-in for Prism's Prism.Regions.RegionNavigationJournal: the back and forward stacks of one region.
using System.Collections.Generic;

namespace Prism.Regions
{
    public class RegionNavigationJournal : IRegionNavigationJournal
    {
        private readonly Region region;
        private readonly Stack<KeyValuePair<string, NavigationParameters>> backStack = new Stack<KeyValuePair<string, NavigationParameters>>();
        private readonly Stack<KeyValuePair<string, NavigationParameters>> forwardStack = new Stack<KeyValuePair<string, NavigationParameters>>();
        private KeyValuePair<string, NavigationParameters>? current;

        internal RegionNavigationJournal(Region region)
        {
            this.region = region;
        }

        public bool CanGoBack => this.backStack.Count > 0;

        public bool CanGoForward => this.forwardStack.Count > 0;

        public void GoBack()
        {
            if (!this.CanGoBack)
            {
                return;
            }
            KeyValuePair<string, NavigationParameters> entry = this.backStack.Peek();
            this.region.Navigate(entry.Key, entry.Value, result =>
            {
                if (result.Success)
                {
                    this.backStack.Pop();
                    this.forwardStack.Push(this.current.Value);
                    this.current = entry;
                }
            }, false);
        }

        public void GoForward()
        {
            if (!this.CanGoForward)
            {
                return;
            }
            KeyValuePair<string, NavigationParameters> entry = this.forwardStack.Peek();
            this.region.Navigate(entry.Key, entry.Value, result =>
            {
                if (result.Success)
                {
                    this.forwardStack.Pop();
                    this.backStack.Push(this.current.Value);
                    this.current = entry;
                }
            }, false);
        }

        /// <summary>A new navigation: the page left goes onto the back stack and the forward stack is cleared.</summary>
        internal void Record(string target, NavigationParameters parameters)
        {
            if (this.current.HasValue)
            {
                this.backStack.Push(this.current.Value);
            }
            this.current = new KeyValuePair<string, NavigationParameters>(target, parameters);
            this.forwardStack.Clear();
        }
    }
}
