/*
 * Returns a device id for analytics: the first call reads it from the user's isolated storage or
 * creates and saves a new GUID, and that value is cached for the rest of the process.
 */
using System;
using System.IO.IsolatedStorage;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Analytics
{
    /// <summary>
    /// Anonymous analytics device id: a random GUID created once and persisted
    /// in the user's isolated storage, then cached for the process.
    /// </summary>
    public class DeviceIdProvider
    {
        private const string StorageFileName = "Analytics.DeviceId";
        private readonly object _lock = new object();
        private string _cached;

        public string GetOrCreate()
        {
            // Fast path with no lock once cached; the second check inside the lock lets only one
            // thread load or create the id.
            if (_cached != null) return _cached;

            lock (_lock)
            {
                if (_cached != null) return _cached;

                _cached = LoadFromStorage() ?? CreateAndPersist();
                return _cached;
            }
        }

        private static string LoadFromStorage()
        {
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    if (!store.FileExists(StorageFileName)) return null;
                    using (var stream = store.OpenFile(StorageFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        // Trimming drops surrounding whitespace and newlines; a blank file is
                        // treated as absent, so a new id is created and overwrites it.
                        string value = reader.ReadToEnd()?.Trim();
                        return string.IsNullOrEmpty(value) ? null : value;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string CreateAndPersist()
        {
            // Default GUID text: 36 characters, lowercase hex with hyphens.
            string deviceId = Guid.NewGuid().ToString();

            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                using (var stream = store.OpenFile(StorageFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                using (var writer = new System.IO.StreamWriter(stream))
                {
                    writer.Write(deviceId);
                }
            }
            catch (Exception)
            {
                // Best-effort: if we can't persist, the id still works for this session.
            }

            // Returned even if the write failed, so the next process start may create a different
            // id.
            return deviceId;
        }
    }
}
