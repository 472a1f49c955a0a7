/*
 * Keeps one item of type T per Guid and creates it on the first request for that Guid, so callers
 * can fetch per-key state without checking for it first.
 */
using System;
using System.Collections.Generic;
using WelleVia.Utils.Revit;

namespace WelleVia.Utils
{
    public class GuidBasedContainer<T> where T : GuidBasedContainerItem, new()
    {
        private readonly Dictionary<Guid, T> _RevitModelSpecificContainerDictionary;

        public GuidBasedContainer()
        {
            _RevitModelSpecificContainerDictionary = new Dictionary<Guid, T>();
        }

        /// <summary>
        /// Both lookups test the same dictionary and give the same answer, and neither one creates
        /// an entry.
        /// </summary>
        public bool ContainsRevitModelGuid(Guid parRevitDocumentGuid)
        {
            return _RevitModelSpecificContainerDictionary.ContainsKey(parRevitDocumentGuid);
        }

        public bool ContainsGuid(Guid parRevitDocumentGuid)
        {
            return _RevitModelSpecificContainerDictionary.ContainsKey(parRevitDocumentGuid);
        }

        /// <summary>
        /// Get-or-create: an unknown Guid gets a new T, which is stamped with SetGuid, stored and
        /// returned, so later calls with that Guid return the same instance.
        /// </summary>
        public T GetContainer(Guid parRevitDocumentGuid)
        {
            if (_RevitModelSpecificContainerDictionary.ContainsKey(parRevitDocumentGuid))
            {
                return _RevitModelSpecificContainerDictionary[parRevitDocumentGuid];
            }
            else
            {
                var container = new T();
                container.SetGuid(parRevitDocumentGuid);
                _RevitModelSpecificContainerDictionary.Add(parRevitDocumentGuid, container);
                return container;
            }
        }
    }
}
