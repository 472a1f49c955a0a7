using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace WelleVia.Utils.Revit
{
    /// <summary>
    /// Manages a cache of IFC GUIDs and Revit IDs for multiple Revit documents.
    /// </summary>
    /// <remarks>
    /// This class implements a singleton pattern to provide a single instance of the cache
    /// that can be accessed across different parts of a Revit add-in or application.
    /// It allows for efficient storage and retrieval of IFC GUIDs and Revit IDs,
    /// facilitating interoperability between Revit and IFC formats.
    /// 
    /// Each Revit document is represented by its own cache instance.
    /// 
    /// Use this class when managing IFC GUIDs and Revit IDs across multiple Revit documents.
    /// 
    /// </remarks>
    public class RevitDocIfcGuidRevitIDCache
    {
        private static RevitDocIfcGuidRevitIDCache _instance = null;
        private static readonly object _lock = new object();

        // Thread-safe singleton instance
        public static RevitDocIfcGuidRevitIDCache Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance =  new RevitDocIfcGuidRevitIDCache();

                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Keyed by the document GUID that StoredProjectInfo stores, with one IfcGuidRevitIdCache
        /// per document. The dictionary is used without a lock.
        /// </summary>
        private readonly Dictionary<Guid, IfcGuidRevitIdCache> cache = new Dictionary<Guid, IfcGuidRevitIdCache>();


        public RevitDocIfcGuidRevitIDCache()
        {

        }

        /// <summary>
        /// Adds a single mapping between a Revit ID and an IFC GUID to the cache for a specific Revit document.
        /// </summary>
        /// <param name="RevitDocument">The Revit document associated with the cache entry.</param>
        /// <param name="RevitGuid">The Revit GUID.</param>
        /// <param name="RevitId">The Revit ID.</param>
        public void Add(Document RevitDocument, Guid RevitGuid, long RevitId)
        {
            if (RevitDocument == null || RevitGuid == Guid.Empty)
            {
                // The exception always names RevitDocument, even when the empty GUID is the cause.
                throw new ArgumentNullException(nameof(RevitDocument), "Cannot add cache for a null Revit document or empty RevitGuid.");
            }

            // createIfMissing can give the document a new GUID.
            Guid DocGuid = StoredProjectInfo.GetDocumentGuid(RevitDocument, createIfMissing: true);

            // The string overload creates this document's entry if it is missing.
            Add(DocGuid, IfcGuid.Format(RevitGuid), RevitId);
        }

        /// <summary>
        /// Adds a single mapping between a Revit ID and an IFC GUID to the cache for a specific Revit document.
        /// </summary>
        /// <param name="RevitDocumentGuid">Guid of the Revit document associated with the cache entry.</param>
        /// <param name="RevitGuid">The Revit GUID.</param>
        /// <param name="RevitId">The Revit ID.</param>
        public void Add(Guid RevitDocumentGuid, Guid RevitGuid, long RevitId)
        {
            if (RevitDocumentGuid == Guid.Empty || RevitGuid == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(RevitDocumentGuid), "Cannot add cache for an empty RevitDocumentGuid  or empty RevitGuid.");
            }

            // The string overload creates the cache entry if none exists yet for this document GUID.
            Add(RevitDocumentGuid, IfcGuid.Format(RevitGuid), RevitId);
        }

        /// <summary>
        /// Adds a single mapping between a Revit ID and an IFC GUID to the cache for a specific Revit document.
        /// </summary>
        /// <param name="RevitDocumentGuid">Guid of the Revit document associated with the cache entry.</param>
        /// <param name="ifcGuid">The IFC GUID.</param>
        /// <param name="RevitId">The Revit ID.</param>
        public void Add(Guid RevitDocumentGuid, string ifcGuid, long RevitId)
        {
            // A null ifcGuid throws NullReferenceException here, not ArgumentException.
            if (ifcGuid.Length != 22)
            {
                throw new ArgumentException("Invalid IFC Guid format. Expected a 22-character string.", nameof(ifcGuid));
            }

            // Like the Guid overloads, this one creates the document's entry if it is missing.
            if (!cache.ContainsKey(RevitDocumentGuid))
            {
                cache[RevitDocumentGuid] = new IfcGuidRevitIdCache();
            }

            cache[RevitDocumentGuid].AddCache(RevitId, ifcGuid);
        }

        /// <summary>
        /// Adds a list of mappings between Revit IDs and IFC GUIDs to the cache for a specific Revit document.
        /// </summary>
        /// <param name="RevitDocumentGuid">The unique identifier of the Revit document associated with the cache entry.</param>
        /// <param name="IdGuidPairs">A list of tuples containing Revit ID and IFC GUID pairs.</param>
        public void Add(Guid RevitDocumentGuid, List<Tuple<long, string>> IdGuidPairs)
        {
            // A null or empty list still creates an empty entry for the document.
            if (!cache.ContainsKey(RevitDocumentGuid))
            {
                cache[RevitDocumentGuid] = new IfcGuidRevitIdCache();
            }

            cache[RevitDocumentGuid].AddCache(IdGuidPairs);
        }

        /// <summary>
        /// Finds the IFC GUID associated with a given Revit ID in the cache for a specific Revit document.
        /// </summary>
        /// <param name="RevitDocumentGuid">The unique identifier of the Revit document.</param>
        /// <param name="RevitId">The Revit ID to look up.</param>
        /// <returns>The corresponding IFC GUID if found; otherwise, an empty string.</returns>
        public string FindIFCGuid(Guid RevitDocumentGuid, long RevitId)
        {
            if (cache.TryGetValue(RevitDocumentGuid, out IfcGuidRevitIdCache collection))
            {
                return collection.FindIfcGuid(RevitId);
            }
            return string.Empty;
        }

        /// <summary>
        /// Finds the Revit ID associated with a given IFC GUID in the cache for a specific Revit document.
        /// </summary>
        /// <param name="RevitDocumentGuid">The unique identifier of the Revit document.</param>
        /// <param name="MSGuid">The IFC GUID to look up.</param>
        /// <returns>The corresponding Revit ID if found; otherwise, null.</returns>
        public long? FindRuntimeID(Guid RevitDocumentGuid, string MSGuid)
        {
            if (cache.TryGetValue(RevitDocumentGuid, out IfcGuidRevitIdCache ifcCacheCollection))
            {
                return ifcCacheCollection.FindRevitID(MSGuid);
            }
            return null;
        }

        /// <summary>
        /// Adds an empty cache for a specific Revit document if it has none yet.
        /// </summary>
        /// <param name="RevitDocument">The Revit document to add the cache for.</param>
        /// <exception cref="ArgumentNullException">Thrown if the provided Revit document is null.</exception>
        public void AddDocument(Document RevitDocument)
        {
            if (RevitDocument == null)
            {
                throw new ArgumentNullException(nameof(RevitDocument), "Cannot clear cache for a null Revit document.");
            }

            // The document is given a stored GUID if it has none yet, so later lookups by that
            // GUID find the entry.
            Guid DocGuid = StoredProjectInfo.GetDocumentGuid(RevitDocument, createIfMissing: true);

            if (!cache.ContainsKey(DocGuid))
            {
                // If the document is not in the cache, add it
                cache[DocGuid] = new IfcGuidRevitIdCache();
            }
        }

        /// <summary>
        /// Clears the cache for a specific Revit document.
        /// </summary>
        /// <param name="RevitDocument">The Revit document to clear the cache for.</param>
        /// <exception cref="ArgumentNullException">Thrown if the provided Revit document is null.</exception>
        public void Clear(Document RevitDocument)
        {
            if (RevitDocument == null)
            {
                throw new ArgumentNullException(nameof(RevitDocument), "Cannot clear cache for a null Revit document.");
            }

            Guid DocGuid = StoredProjectInfo.GetDocumentGuid(RevitDocument, createIfMissing: true);

            // Clearing a document that is not cached does nothing.
            if (cache.ContainsKey(DocGuid))
            {
                // Remove the cache for the document
                cache.Remove(DocGuid);
            }
        }

        /// <summary>
        /// Clears the entire cache, including all Revit documents and their corresponding mappings.
        /// </summary>
        public void ClearAll()
        {
          cache.Clear();
        }
    }
}
