using System;
using System.Linq;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry
{
    public static partial class MeshTexturePlacement
    {
        /// <summary>
        /// Two faces share a patch when they lie in one plane (normals within
        /// <see cref="CoplanarCosine"/>, every corner of the second within
        /// <see cref="CoplanarDistanceFeet"/> of the first's plane) and their mappings differ by
        /// whole repeats only.
        /// </summary>
        private static bool SamePatch(MeshTextureFace first, Vector3 firstNormal, MeshTextureFace second, Vector3 secondNormal)
        {
            if (first.Outer.Count == 0 || firstNormal.Dot(secondNormal) < CoplanarCosine)
                return false;
            var origin = first.Outer[0];
            if (Points(second).Any(point => Math.Abs((point - origin).Dot(firstNormal)) > CoplanarDistanceFeet))
                return false;
            return RepeatShift(first.Mapping, second) is not null;
        }
    }
}
