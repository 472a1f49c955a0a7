using System;
using System.Linq;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
    /// <summary>
    /// Represents a quantized edge key for shared edge detection between adjacent floors.
    /// Uses long to avoid integer overflow on large projects.
    /// Coordinates are normalized so that start→end and end→start produce identical keys.
    /// </summary>
    internal readonly struct EdgeKey : IEquatable<EdgeKey>
    {
        private readonly long _x1, _y1, _x2, _y2;
        private const double QUANTIZATION_FACTOR = 1000.0;

        /// <summary>
        /// Creates a normalized edge key from two 3D points.
        /// Normalizes edge direction so that start→end and end→start produce identical keys;
        /// the vertical dimension is ignored.
        /// Quantizes to the nearest 1/1000 unit to avoid floating-point precision artifacts.
        /// </summary>
        public EdgeKey(Vector3 start, Vector3 end)
        {
            // Rounds away from floating-point noise: X = 1.23449 and 1.23451 both become 1234 and
            // 1235? No: 1234.49 → 1234, 1234.51 → 1235, so near-equal edges can still split at
            // rounding boundaries.
            long ax = (long)Math.Round(start.X * QUANTIZATION_FACTOR);
            long ay = (long)Math.Round(start.Y * QUANTIZATION_FACTOR);
            long bx = (long)Math.Round(end.X * QUANTIZATION_FACTOR);
            long by = (long)Math.Round(end.Y * QUANTIZATION_FACTOR);

            // Orders endpoints by X, then Y, so both directions yield the same key. A zero-length
            // edge keeps start order; equal points give equal keys either way.
            if (ax < bx || (ax == bx && ay <= by))
            {
                _x1 = ax; _y1 = ay; _x2 = bx; _y2 = by;
            }
            else
            {
                _x1 = bx; _y1 = by; _x2 = ax; _y2 = ay;
            }
        }

        public bool Equals(EdgeKey other) =>
            _x1 == other._x1 && _y1 == other._y1 && _x2 == other._x2 && _y2 == other._y2;

        public override bool Equals(object obj) =>
            obj is EdgeKey e && Equals(e);

        /// <summary>
        /// Combines all four normalized fields, matching Equals, so reversed edges hash alike.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(_x1, _y1, _x2, _y2);
    }
}
