/*
 * Builds a solid from faces through the brep repository, converts it to a Revit solid and
 * validates it, pairing the result with the given material unchanged. A null from either step or
 * an exception gives null and is logged, while status collects what both calls report.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

internal static class SolidHelper
{
    public static (ISolidGeometry, Material)? TryCreateValidatedSolidFromFaces(
        BrepRepository brepRepository,
        List<Face> faces,
        Material instanceMaterial,
        AffineTransform3 placement,
        double scaleFactor,
        GeometryType geometryType,
        ref Status status)
    {
        string typeName = geometryType.ToString().ToLowerInvariant();
        try
        {
            var brep = brepRepository.CreateSolidForFaces(faces, placement, scaleFactor, 0.001, ref status);
            if (brep is null)
            {
                Domain.Log.Warning($"Failed to create solid for {typeName} faces");
                return null;
            }

            var solid = brep.AsRevitSolid().Solid;
            var finalSolid = RevitUtils.ValidateAndReturnFinalSolid(solid, ref status);
            return finalSolid is null ? null : (finalSolid, instanceMaterial);
        }
        catch (Exception ex)
        {
            // Exceptions from either step are caught here so one bad face set yields null instead
            // of stopping the caller.
            Domain.Log.Error($"Error creating solid for {typeName}", ex);
            return null;
        }
    }
}
