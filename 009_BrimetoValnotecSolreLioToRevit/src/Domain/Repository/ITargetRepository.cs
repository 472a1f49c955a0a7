using System.Collections.Generic;
using Tekla.Common.Geometry;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;

/// <summary>
/// The model the import builds into (the Revit document), as the load use cases see it.
/// </summary>
public interface ITargetRepository
{
    /// <summary>The shortest curve the target accepts, in its length unit.</summary>
    double GetShortCurveTolerance();

    bool ElementExists(long elementId);

    WallBuildOutcome CreateWallGeometry(
        WallSegment segment,
        Material material,
        AffineTransform3 placement,
        Material exteriorFinishMaterial,
        Material interiorFinishMaterial,
        bool isSeparateLayer,
        bool isSingleFaceGeometry,
        List<Vector3> singleFaceOuterBoundary,
        EntityProductInformation entityInformation,
        string preferredTypeName,
        ref Status status);

    void RemoveWalls(IReadOnlyCollection<long> wallIds);

    void CreateFloorGeometry(FloorSegment segment, Material material, AffineTransform3 placement, EntityProductInformation entityInformation, string preferredTypeName, ref Status status);

    void CreateCeilingGeometry(FloorSegment segment, Material material, AffineTransform3 placement, EntityProductInformation entityInformation, ref Status status);

    RoofBuildResult TryCreateRoof(RoofBuildRequest request);

    long? CreateCurtainWallGeometry(CurtainWallSegment segment, Material panelMaterial, Material mullionMaterial, CurtainWallPieceGrid grid, AffineTransform3 placement, EntityProductInformation entityInformation, string preferredTypeName, ref Status status);

    void RemoveCurtainWalls(IReadOnlyCollection<long> wallIds);

    void CreateWindowGeometry(WindowElement window, IProgressReporter progressReporter, string progressMessage, ref Status status);

    void CreateDoorGeometry(DoorElement door, IProgressReporter progressReporter, string progressMessage, ref Status status);

    IReadOnlyList<ISolidGeometry> CreateSolidsForFaces(List<Face> faces, AffineTransform3 placement, double scaleFactor, double shortCurveTolerance, ref Status status);

    void CreateSolidForLines(IFamilyDocument document, AffineTransform3 placement, List<Segment3> lines, string progressMessage, ref Status status);

    void CreateSolidForArcs(IFamilyDocument document, AffineTransform3 placement, List<Arc3> arcs, string progressMessage, ref Status status);

    ISolidGeometry CreateSolidForSweptDisks(List<Tekla.Common.Geometry.Shapes.SweptDiskSolid> sweptDisks, AffineTransform3 placement, double scaleFactor, ref Status status);

    void CreateFreeform(IFamilyDocument familyDocument, ISolidGeometry solid, string layer, Material material, ref Status status);

    bool CreateTexturedShell(IFamilyDocument familyDoc, FacetedBRepWithTexture geometry, ref Status status);
}
