using System;
using System.Collections.Generic;

namespace WelleVia.Utils.Revit
{
    /// <summary>
    /// Provides a thread-safe cache for Revit IDs and their corresponding IFC GUIDs.
    /// </summary>
    /// <remarks>
    /// This class is designed to store mappings between Revit's Runtime IDs and IFC GUIDs,
    /// allowing efficient lookups in both directions. It avoids direct dependencies on external technologies
    /// and focuses solely on data structures, ensuring compatibility across projects using different technologies.
    /// 
    /// Use this class to create a instance of the cache for each Revit document.
    /// 
    /// </remarks>
    internal class IfcGuidRevitIdCache
    {

        /// <summary>
        /// Every read and write of both dictionaries goes through this lock, so the two stay in
        /// step with each other.
        /// </summary>
        private readonly object _lock = new object();
        // Dictionary to store the cache
        private readonly Dictionary<long, string> RevitIDToIfcGuidCache = new Dictionary<long, string>();
        private readonly Dictionary<string, long> IfcGuidToRevitIDCache = new Dictionary<string, long>();

        // Constructor
        public IfcGuidRevitIdCache()
        {
            // Ensure the cache is empty
            ClearCache();
        }

        /// <summary>
        /// Adds a range of mappings between Revit IDs and IFC GUIDs to the cache.
        /// </summary>
        /// <param name="selectedIds">A list of tuples containing Revit ID and IFC GUID pairs.</param>
        public void AddCache(List<Tuple<long, string>> selectedIds)
        {
            if (selectedIds == null || selectedIds.Count == 0)
            {
                // No valid cache needs to be added
                return;
            }

            // The lock is taken again inside the single-pair overload, which is allowed because
            // Monitor locks can be re-entered. A bad pair throws partway, so pairs added before it
            // stay in the cache.
            lock (_lock)
            {
                // Add items from IdGuidPairs
                foreach (var item in selectedIds)
                {
                    AddCache(item.Item1, item.Item2);
                }
            }
        }

        /// <summary>
        /// Adds a single mapping between a Revit ID and an IFC GUID to the cache.
        /// </summary>
        /// <param name="RevitId">The Revit ID.</param>
        /// <param name="IfcGuid">The corresponding IFC GUID.</param>
        public void AddCache(long RevitId, string IfcGuid)
        {

            // A Revit id must be positive, and an IFC GUID must be exactly 22 characters.
            if (RevitId <= 0)
            {
                throw new ArgumentException("RevitId must be a positive integer.", nameof(RevitId));
            }
            if (string.IsNullOrEmpty(IfcGuid) || IfcGuid.Length != 22)
            {
                throw new ArgumentException("Invalid IFC Guid format.", nameof(IfcGuid));
            }

            lock (_lock)
            {
                // Add both mappings to the cache
                RevitIDToIfcGuidCache.TryAdd(RevitId, IfcGuid);
                // TryAdd keeps the first mapping. A duplicate id or GUID is ignored without an
                // error, so the two directions can disagree after a conflicting add.
                IfcGuidToRevitIDCache.TryAdd(IfcGuid, RevitId);
            }
        }

        /// <summary>
        /// Adds a single mapping between a Revit ID and a Revit-generated GUID (to be converted to an IFC GUID) to the cache.
        /// </summary>
        /// <param name="RevitId">The Revit ID.</param>
        /// <param name="RevitGeneratedGuid">The Revit-generated GUID.</param>
        /// <remarks>
        /// The Revit-generated GUID will be converted to an IFC GUID before being added to the cache.
        /// </remarks>
        public void AddCache(long RevitId, Guid RevitGeneratedGuid)
        {
            if (RevitGeneratedGuid == Guid.Empty)
            {
                throw new ArgumentException("Cannot add cache for an empty Revit Generated Guid.", nameof(RevitGeneratedGuid));
            }

            string ifcGuid = IfcGuid.Format(RevitGeneratedGuid);
            AddCache(RevitId, ifcGuid);

        }

        /// <summary>
        /// Removes a specific mapping between a Revit ID and an IFC GUID from the cache.
        /// </summary>
        /// <param name="RevitId">The Revit ID to remove.</param>
        /// <param name="IfcGuid">The corresponding IFC GUID to remove.</param>
        public void RemoveCache(long RevitId, string IfcGuid)
        {
            lock (_lock)
            {
                // Remove the cached GUIDs
                RevitIDToIfcGuidCache.Remove(RevitId);
                // The two keys are removed separately; they do not need to have been mapped to
                // each other.
                IfcGuidToRevitIDCache.Remove(IfcGuid);
            }
        }

        /// <summary>
        /// Clears all mappings from the cache.
        /// </summary>
        public void ClearCache()
        {
            lock (_lock)
            {
                RevitIDToIfcGuidCache.Clear();
                IfcGuidToRevitIDCache.Clear();
            }
        }

        /// <summary>
        /// Finds the Revit ID associated with a given IFC GUID.
        /// </summary>
        /// <param name="IfcGuid">The IFC GUID to look up.</param>
        /// <returns>The Revit ID if found; otherwise, null.</returns>
        public long? FindRevitID(string IfcGuid)
        {
            lock (_lock)
            {
                // A null IfcGuid makes TryGetValue throw.
                if (IfcGuidToRevitIDCache.TryGetValue(IfcGuid, out long cachedID))
                {
                    return cachedID; // Return the associated numeric ID
                }
            }

                return null; // Return null if no match is found
        }

        /// <summary>
        /// Finds the IFC GUID associated with a given Revit ID.
        /// </summary>
        /// <param name="runtimeID">The Revit ID to look up.</param>
        /// <returns>The IFC GUID if found; otherwise, an empty string.</returns>
        public string FindIfcGuid(long runtimeID)
        {
            lock (_lock)
            {
                if (RevitIDToIfcGuidCache.TryGetValue(runtimeID, out string cachedIfcGuid))
                {
                    return cachedIfcGuid; // Return the associated IFC GUID
                }
            }

            return string.Empty; // Return an empty string if no match is found
        }
    }
}
