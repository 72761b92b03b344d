// Stand-in for Prism's Prism.Regions.NavigationParameters: the named values handed to the target view.
using System.Collections;
using System.Collections.Generic;

namespace Prism.Regions
{
    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        public int Count => this.entries.Count;

        /// <summary>The value stored under the key, or null when there is none.</summary>
        public object this[string key]
        {
            get
            {
                foreach (KeyValuePair<string, object> entry in this.entries)
                {
                    if (entry.Key == key)
                    {
                        return entry.Value;
                    }
                }
                return null;
            }
        }

        public void Add(string key, object value)
        {
            this.entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key)
        {
            return this.entries.Exists(entry => entry.Key == key);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => this.entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
