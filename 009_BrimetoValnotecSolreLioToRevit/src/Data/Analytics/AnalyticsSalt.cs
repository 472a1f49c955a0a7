using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Analytics
{
    /// <summary>
    /// Process-wide analytics salt: 32 random bytes from a cryptographic random
    /// number generator (RandomNumberGenerator), created once and persisted in
    /// isolated storage. Used for hashing identifiers sent with analytics.
    /// </summary>
    public class AnalyticsSalt
    {
        private const string StorageFileName = "Analytics.Salt";
        /// <summary>
        /// The salt is 32 bytes. A stored file of any other length is treated as absent and
        /// replaced.
        /// </summary>
        private const int SaltBytes = 32;

        private readonly object _lock = new object();
        private byte[] _cached;

        /// <summary>The shared 32-byte salt: loaded from plugin storage, or
        /// created and persisted on first use. Never throws — storage failures
        /// fall back to an in-memory salt (still consistent for the session);
        /// hashing must never break analytics delivery.</summary>
        public byte[] Get()
        {
            // Double-checked locking. The unlocked read avoids the lock after the first load, and
            // the second check inside the lock stops two threads from creating different salts.
            if (_cached != null) return _cached;
            lock (_lock)
            {
                if (_cached != null) return _cached;
                // Load runs before create, so an existing salt survives restarts and hashes stay
                // stable across sessions.
                _cached = LoadFromStorage() ?? CreateAndPersist();
                return _cached;
            }
        }

        /// <summary>null = salt file absent or unreadable (caller creates one).</summary>
        private static byte[] LoadFromStorage()
        {
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    if (!store.FileExists(StorageFileName)) return null;
                    using (var stream = store.OpenFile(StorageFileName, FileMode.Open, FileAccess.Read))
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        var bytes = ms.ToArray();
                        // A truncated or oversized file returns null, and the caller then
                        // overwrites it with a fresh salt.
                        return bytes.Length == SaltBytes ? bytes : null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Fresh salt from System.Security.Cryptography.RandomNumberGenerator,
        /// persisted best-effort (a failed write just means a different salt
        /// next process start).</summary>
        private static byte[] CreateAndPersist()
        {
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                using (var stream = store.OpenFile(StorageFileName, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(salt, 0, salt.Length);
                }
            }
            catch (Exception) { /* best-effort: keep the in-memory salt */ }
            return salt;
        }
    }
}
