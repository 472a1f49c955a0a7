/*
 * Loads a tab-separated mapping file into a read-only dictionary that maps a category key to a
 * pair: an export type name and a skip-geometry flag. Lines starting with "#" are skipped, and
 * lines without exactly six tab fields are logged and skipped. Lookups strip an "OST_" prefix from
 * the key they are given, so "OST_Walls" and "Walls" both search for "Walls". Every member that
 * would change the contents throws NotSupportedException, so the constructor is the only place
 * entries are added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brimeto.Technology.RevitTrbTranslator.Core
{
    public class IfcTypeMapper : IDictionary<string, Tuple<string, bool>>
    {
        public IfcTypeMapper(string mappingFilename)
        {
            using (StreamReader reader = new StreamReader(mappingFilename))
            {
                // Reading continues until Peek returns -1 at the end of the stream.
                while (reader.Peek() >= 0)
                {
                    string line = reader.ReadLine();

                    // skip comment lines
                    if (line.StartsWith("#"))
                    {
                        continue;
                    }

                    // Only columns 0, 2 and 3 are used: the key, the type name and the geometry
                    // flag; the other three fields only count toward the required six.
                    string[] splits = line.Split('\t');
                    int splitLength = splits.Length;
                    if (splitLength != 6)
                    {
                        TranslationManager.Logger().LogError(
                            string.Format("Invalid line in IfcTypeMapping: {0}", line));
                        continue;
                    }

                    // Spaces inside the key are removed too, so "Structural Columns" is stored as
                    // "StructuralColumns".
                    string key = splits[0].Trim().Replace(" ", "");
                    string value = splits[2].Trim();
                    // The flag is true only for the text "Skip Geometry", compared without regard
                    // to case; any other text gives false.
                    bool skip_geometry = splits[3].Trim().Equals("Skip Geometry", StringComparison.InvariantCultureIgnoreCase);

                    // The first line for a key wins, and later lines with the same key are dropped
                    // without a log entry.
                    if (!dict.ContainsKey(key))
                    {
                        // "Not Exported" is stored as a null type name, so the key is still found
                        // but its value's first item is null.
                        dict.Add(key, new Tuple<string, bool>(value
                            .Equals("Not Exported", StringComparison.InvariantCultureIgnoreCase) ? null : value, skip_geometry));
                    }

                }
            }
        }

        // convert key OST_xxx to xxx
        private string ConvertKey(string key)
        {
            // The prefix check is case-sensitive: "OST_Doors" becomes "Doors", but "ost_Doors" is
            // left unchanged.
            return key.StartsWith("OST_") ? key.Substring(4) : key;
        }

        private readonly Dictionary<string, Tuple<string, bool>> dict =
            new Dictionary<string, Tuple<string, bool>>();
        public void Add(string key, Tuple<string, bool> value)
        {
            throw new NotSupportedException();
        }

        public bool ContainsKey(string key)
        {
            return dict.ContainsKey(ConvertKey(key));
        }

        /// <summary>
        /// Keys are returned as they were stored from the file, with no prefix conversion.
        /// </summary>
        public ICollection<string> Keys => dict.Keys;

        public bool Remove(string key)
        {
            throw new NotSupportedException();
        }

        public bool TryGetValue(string key, out Tuple<string, bool> value)
        {
            return dict.TryGetValue(ConvertKey(key), out value);
        }

        public ICollection<Tuple<string, bool>> Values => dict.Values;

        public Tuple<string, bool> this[string key]
        {
            // A key that is still missing after conversion makes the underlying Dictionary throw
            // KeyNotFoundException.
            get { return dict[ConvertKey(key)]; }
            set { throw new NotSupportedException();  }
        }

        void ICollection<KeyValuePair<string, Tuple<string, bool>>>.Add(KeyValuePair<string, Tuple<string, bool>> item)
        {
            throw new NotSupportedException();
        }

        void ICollection<KeyValuePair<string, Tuple<string, bool>>>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<KeyValuePair<string, Tuple<string, bool>>>.Contains(KeyValuePair<string, Tuple<string, bool>> item)
        {
            // The key is converted before comparing, and the value must also match under Tuple's
            // item-by-item equality.
            return dict.Contains(new KeyValuePair<string, Tuple<string, bool>>(ConvertKey(item.Key), item.Value));
        }

        void ICollection<KeyValuePair<string, Tuple<string, bool>>>.CopyTo(KeyValuePair<string, Tuple<string, bool>>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        int ICollection<KeyValuePair<string, Tuple<string, bool>>>.Count => dict.Count;

        bool ICollection<KeyValuePair<string, Tuple<string, bool>>>.IsReadOnly => true;

        bool ICollection<KeyValuePair<string, Tuple<string, bool>>>.Remove(KeyValuePair<string, Tuple<string, bool>> item)
        {
            throw new NotSupportedException();
        }

        IEnumerator<KeyValuePair<string, Tuple<string, bool>>> IEnumerable<KeyValuePair<string, Tuple<string, bool>>>.GetEnumerator()
        {
            return dict.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return dict.GetEnumerator();
        }
    }
}
