using System.Collections.Generic;

namespace DalraDor
{
    /// <summary>
    /// A keyed set of items with one shared manager: Instance is the manager type that derives
    /// from it. An unknown key reads as null.
    /// </summary>
    public class KeyManager<TManager, TItem> where TManager : KeyManager<TManager, TItem>, new() where TItem : class
    {
        private static TManager instance;
        private readonly Dictionary<string, TItem> items = new Dictionary<string, TItem>();

        public static TManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new TManager();
                return instance;
            }
        }

        public TItem this[string key]
        {
            get { return items.TryGetValue(key, out TItem item) ? item : null; }
            set { items[key] = value; }
        }

        /// <summary>A copy, so items may be removed while it is walked.</summary>
        public List<TItem> Values
        {
            get { return new List<TItem>(items.Values); }
        }

        public void Remove(TItem item)
        {
            foreach (KeyValuePair<string, TItem> pair in items)
            {
                if (pair.Value == item)
                {
                    items.Remove(pair.Key);
                    return;
                }
            }
        }
    }
}
