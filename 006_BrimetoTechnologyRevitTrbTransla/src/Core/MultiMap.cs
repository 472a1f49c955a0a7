/*
 * Groups values under string keys, each key holding a list that keeps insertion order and
 * duplicates.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Brimeto.Technology.RevitTrbTranslator.Core
{
    internal class MultiMap<V>
    {
        private readonly Dictionary<string, List<V>> _dictionary = new Dictionary<string, List<V>>();

        /// <summary>
        /// A null key throws from the underlying Dictionary.
        /// </summary>
        public void Add(string key, V value)
        {
            // Appends to the key's list, creating it on first use of that key.
            if (this._dictionary.TryGetValue(key, out List<V> collection))
            {
                collection.Add(value);
            }
            else
            {
                //need to add a collection
                collection = new List<V>();
                collection.Add(value);
                this._dictionary[key] = collection;
            }
        }

        public IEnumerable<string> Keys => this._dictionary.Keys;

        /// <summary>
        /// Reading an absent key stores and returns an empty list, so lookups also add keys to
        /// Keys; changes to the returned list persist.
        /// </summary>
        public List<V> this[string key]
        {
            get
            {
                if (!this._dictionary.TryGetValue(key, out List<V> collection))
                {
                    collection = new List<V>();
                    this._dictionary[key] = collection;
                }
                return collection;
            }
        }

    }
}
