/*
 * Named property set. Its properties sit in a SortedDictionary keyed by each property's ToKey. It
 * lazily caches an MD5 hash, Base64-encoded, over the name plus all keys. The cache is cleared
 * when the name is set or a property is added, so two sets with equal names and equal keys share a
 * hash. The SolreLio set writer relies on this to merge identical sets.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System;

namespace Brimeto.Technology.RevitTrbTranslator.Metadata
{

    [Serializable]
    class propset
    {
        public string id { get; set; }
        public string source_id { get; set; }
        public string propertyset_name
        {
            get => _propertyset_name;
            set
            {
                _propertyset_name = value;
                hashValue = string.Empty;
            }
        }
        string _propertyset_name = string.Empty;
        public string propertyset_display_name { get; set; }
        public string entity_id { get; set; }
        public string entity_type { get; set; }
        public string project_id { get; set; }

        private string hashValue = string.Empty;
        /// <summary>
        /// Defaults to 100 unless set.
        /// </summary>
        private int _rank = 100;

        private SortedDictionary<string, Property> _properties = new SortedDictionary<string, Property>();

        public string HashValue
        {
            get
            {
                if (string.IsNullOrEmpty(hashValue))
                {
                    hashValue = CalculateHash();
                }

                return hashValue;
            }
        }

        public int Rank
        {
            get => _rank;
            set => _rank = value;
        }

        public SortedDictionary<string, Property> Properties
        {
            get => _properties;
            // Assignments are discarded. Edits made through the returned dictionary do not clear
            // the cached hash.
            set { }
        }

        public void AddProperty(Property prop)
        {
            try
            {
                // The key already includes the value, so a replacement only happens for an
                // identical key. Any exception is logged, and the hash is cleared either way.
                if (_properties.ContainsKey(prop.ToKey()))
                    _properties[prop.ToKey()] = prop;
                else
                    _properties.Add(prop.ToKey(), prop);
            }
            catch (Exception e) { Core.TranslationManager.Logger().LogException("Error ", " Error in PropSet.AddProperty PsetName " + propertyset_name + " property name :" + prop.property_name + "Key :" + prop.ToKey() + " : " + e.ToString()); }
            hashValue = string.Empty;

        }

        public List<Property> GetOrderedListOfProperties()
        {
            // Sorts by rank; ties keep the dictionary's key order.
            return (from key in _properties orderby key.Value.rank select key.Value).ToList();
        }

        protected virtual string CalculateHash()
        {
            // propertyset_display_name is left out. For example, name "P" with the single key
            // "WidthSTRING0A" hashes the UTF-8 bytes of "PWidthSTRING0A".
            StringBuilder sb = new StringBuilder(propertyset_name);

            foreach (var key in _properties.Keys)
            {
                sb.Append(key);
            }

            MD5 md5 = MD5.Create();

            return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }

    }
}
