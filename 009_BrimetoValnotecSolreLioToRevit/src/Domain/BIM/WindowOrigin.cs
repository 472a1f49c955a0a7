using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>Pure window-origin resolution: the sill height that anchors a window opening.</summary>
public static class WindowOrigin
{
    /// <summary>
    /// Resolve a window's sill (bottom edge) height. Source priority is the opening's own
    /// extent min-z → the given extent min-z → the sketched boundary min-z.
    /// The result is clamped to <paramref name="hostWallZ"/>'s [min-z, max-z] when a host wall
    /// z-extent is available.
    /// </summary>
    public static double? SillZ(
        IReadOnlyList<Vector3>? ownExtent,
        IReadOnlyList<Vector3>? extent,
        IReadOnlyList<Vector3>? boundary,
        (double MinZ, double MaxZ)? hostWallZ)
    {
        // An empty list counts as absent, so the lookup falls through to the next source. The
        // boundary is used even when it is null or empty, and either of those returns null.
        var source = ownExtent is { Count: > 0 }
            ? ownExtent
            : extent is { Count: > 0 }
                ? extent
                : boundary;

        if (source is not { Count: > 0 })
        {
            return null;
        }

        var baseZ = source.Min(p => p.Z);
        if (hostWallZ is not var (minZ, maxZ))
        {
            return baseZ;
        }

        // Clamping keeps the sill inside the host wall's height. With a base of -0.2 and a wall
        // running from 0 to 3, the sill comes out as 0. A minimum above the maximum would return
        // the maximum.
        return Math.Min(Math.Max(baseZ, minZ), maxZ);
    }
}
