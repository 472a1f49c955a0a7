/*
 * Builds door geometry and finds a door's host wall by passing everything to shared helpers.
 * SolidHelper builds the door solid, tagged as door geometry. HostWallLookup finds the host wall,
 * given this repository's hole registry and the document wall lookup it was constructed with.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Registry;
using Face = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Face;
using Material = Brimeto.Valnotec.SolreLioToRevit.Domain.Model.Material;
namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    public class DoorRepository
    {
        private readonly BrepRepository _brepRepository;
        private readonly DoorHoleRegistry _doorHoleRegistry;
        private readonly DocumentWallLookup _documentWallLookup;

        /// <summary>
        /// Of the constructor's arguments, only the brep repository, hole registry and wall lookup
        /// are kept. The same instances are then used by every call.
        /// </summary>
        public DoorRepository(
            Document activeDocument,
            UIApplication uiApplication,
            MaterialRepository materialRepository,
            BrepRepository brepRepository,
            DoorHoleRegistry doorHoleRegistry,
            DocumentWallLookup documentWallLookup)
        {
            _brepRepository = brepRepository;
            _doorHoleRegistry = doorHoleRegistry;
            _documentWallLookup = documentWallLookup;
        }

        /// <summary>
        /// Returns null when no validated solid can be built from the faces. Any problem is
        /// reported through the shared status.
        /// </summary>
        public (ISolidGeometry, Material)? CreateSolidsForDoorFaces(List<Face> faces, Material instanceMaterial, AffineTransform3 placement, double scaleFactor, ref Status status)
        {
            return SolidHelper.TryCreateValidatedSolidFromFaces(_brepRepository, faces, instanceMaterial, placement, scaleFactor, GeometryType.Door, ref status);
        }

        public bool TryFindHostWallForDoor(
            List<Vector3> boundary,
            AffineTransform3 globalPlacement,
            Vector3 center,
            out Autodesk.Revit.DB.Wall hostWall,
            out Autodesk.Revit.DB.XYZ insertionPoint,
            out WallSegment wallSegment,
            out (List<Vector3>, List<Vector3>) holeBoundary,
            out AffineTransform3? affineTransform3,
            IReadOnlyList<Vector3>? elementExtents = null)
        {
            // All out values come straight from HostWallLookup.TryFind. The wall lookup only
            // resolves basic, ungrouped, vertical walls on a straight line that are still live in
            // the document.
            return HostWallLookup.TryFind(_doorHoleRegistry, GeometryType.Door, boundary, globalPlacement, center, out hostWall,
                out insertionPoint, out wallSegment, out holeBoundary, out affineTransform3, _documentWallLookup, elementExtents);
        }
    }
}
