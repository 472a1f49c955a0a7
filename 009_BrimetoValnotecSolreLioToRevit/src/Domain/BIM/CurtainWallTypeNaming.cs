using System;
using System.Globalization;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Name is the type name to use; ReuseExisting is true when a loaded type with that name
    /// already has the same content signature.
    /// </summary>
    public readonly record struct CurtainWallTypeChoice(string Name, bool ReuseExisting);

    public static class CurtainWallTypeNaming
    {
        /// <summary>
        /// Picks the curtain-wall family type name for a panel and decides whether
        /// an already-loaded type can be reused instead of creating a duplicate.
        ///
        /// A differing family with the same name gets a " (2)", " (3)", ... suffix
        /// instead of a colliding load. Reuse checks stop at the first free name.
        /// </summary>
        /// <param name="baseName">Family name derived from the panel content.</param>
        /// <param name="signature">Content signature of the panel being placed.</param>
        /// <param name="signatureOf">Content signature of the already-loaded type
        /// with the given name, or null when no such family is loaded.</param>
        /// <returns>The chosen type name and whether to reuse an existing type.</returns>
        public static CurtainWallTypeChoice Choose(string baseName, string signature, System.Func<string, string?> signatureOf)
        {
            // No upper bound: the loop ends only when signatureOf returns null or a matching
            // signature for some suffix.
            for (int n = 1;; n++)
            {
                // Invariant culture keeps the suffix digits the same on every machine, e.g. "Panel
                // (2)".
                string name = n == 1
                    ? baseName
                    : string.Create(CultureInfo.InvariantCulture, $"{baseName} ({n})");

                string? existing = signatureOf(name);
                if (existing is null)
                {
                    return new CurtainWallTypeChoice(name, false);
                }

                // An empty loaded signature never counts as a match, so such a type is stepped
                // over and the next suffix is tried.
                if (existing.Length > 0 && string.Equals(existing, signature, StringComparison.Ordinal))
                {
                    return new CurtainWallTypeChoice(name, true);
                }
            }
        }
    }
}
