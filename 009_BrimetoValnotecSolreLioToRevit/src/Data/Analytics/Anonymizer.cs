using System;
using System.Security.Cryptography;
using System.Text;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Analytics
{
    /// <summary>
    /// SHA-256 anonymisation for identifiers sent with analytics, salted with the
    /// persisted AnalyticsSalt so hashes from different machines cannot be correlated.
    /// </summary>
    public class Anonymizer
    {
        private readonly AnalyticsSalt _salt;

        public Anonymizer(AnalyticsSalt salt)
        {
            _salt = salt;
        }

        /// <summary>
        /// SHA-256 over salt||UTF-8(value), first 16 bytes as lowercase hex.
        /// An empty or absent value maps to an absent hash.
        /// </summary>
        public HashedProjectId? HashProjectId(string value)
        {
            // Returning null here lets callers send a null hash instead of hashing an empty
            // string.
            if (string.IsNullOrEmpty(value)) return null;

            var salt = _salt.Get();
            // The buffer is laid out as salt first, then the UTF-8 bytes of the value. The salt
            // bytes are exactly SaltBytes long.
            var bytes = new byte[salt.Length + Encoding.UTF8.GetByteCount(value)];
            Buffer.BlockCopy(salt, 0, bytes, 0, salt.Length);
            Encoding.UTF8.GetBytes(value, 0, value.Length, bytes, salt.Length);

            return new HashedProjectId(
                Convert
                .ToHexString(SHA256.HashData(bytes), 0, 16)
                .ToLowerInvariant());
        }
    }
}
