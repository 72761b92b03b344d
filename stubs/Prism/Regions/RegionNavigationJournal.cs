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
            this.Move(this.backStack, this.forwardStack);
        }

        public void GoForward()
        {
            this.Move(this.forwardStack, this.backStack);
        }

        // Navigates to the top entry of one stack; once there, the page left goes onto the other.
        private void Move(Stack<KeyValuePair<string, NavigationParameters>> from, Stack<KeyValuePair<string, NavigationParameters>> to)
        {
            if (from.Count == 0)
            {
                return;
            }
            KeyValuePair<string, NavigationParameters> entry = from.Peek();
            this.region.Navigate(entry.Key, entry.Value, result =>
            {
                if (result.Success)
                {
                    from.Pop();
                    to.Push(this.current.Value);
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
