/*
 * Declares the write side of the import: the calls that build walls, floors, ceilings, roofs,
 * curtain walls, windows, doors, solids and family content in the target model, plus the family,
 * transaction and placement steps around them. Most build calls take a ref Status, so one status
 * value is threaded through successive calls and each can update it. Wall and curtain wall
 * creation hand back the ids of what they made, and the matching remove calls take those ids back.
 */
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

    /// <summary>
    /// The outcome lists the ids of the walls created; it is empty with SlantRefused set when the
    /// segment's slant could not be built.
    /// </summary>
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

    /// <summary>
    /// Takes ids as returned in WallBuildOutcome.WallIds.
    /// </summary>
    void RemoveWalls(IReadOnlyCollection<long> wallIds);

    void CreateFloorGeometry(FloorSegment segment, Material material, AffineTransform3 placement, EntityProductInformation entityInformation, string preferredTypeName, ref Status status);

    void CreateCeilingGeometry(FloorSegment segment, Material material, AffineTransform3 placement, EntityProductInformation entityInformation, ref Status status);

    RoofBuildResult TryCreateRoof(RoofBuildRequest request);

    /// <summary>
    /// Gives a nullable id; ids collected from here are what RemoveCurtainWalls takes.
    /// </summary>
    long? CreateCurtainWallGeometry(CurtainWallSegment segment, Material panelMaterial, Material mullionMaterial, CurtainWallPieceGrid grid, AffineTransform3 placement, EntityProductInformation entityInformation, string preferredTypeName, ref Status status);

    void RemoveCurtainWalls(IReadOnlyCollection<long> wallIds);

    void CreateWindowGeometry(WindowElement window, IProgressReporter progressReporter, string progressMessage, ref Status status);

    void CreateDoorGeometry(DoorElement door, IProgressReporter progressReporter, string progressMessage, ref Status status);

    /// <summary>
    /// Utils.FindScaleFactor derives such a factor against GetShortCurveTolerance: a shortest edge
    /// of 0.001 with a tolerance of 0.0026 gives floor(2.6) + 1 = 3.
    /// </summary>
    IReadOnlyList<ISolidGeometry> CreateSolidsForFaces(List<Face> faces, AffineTransform3 placement, double scaleFactor, double shortCurveTolerance, ref Status status);

    void CreateSolidForLines(IFamilyDocument document, AffineTransform3 placement, List<Segment3> lines, string progressMessage, ref Status status);

    void CreateSolidForArcs(IFamilyDocument document, AffineTransform3 placement, List<Arc3> arcs, string progressMessage, ref Status status);

    /// <summary>
    /// Unlike the face and line variants, this one returns a single solid rather than a list or
    /// nothing.
    /// </summary>
    ISolidGeometry CreateSolidForSweptDisks(List<Tekla.Common.Geometry.Shapes.SweptDiskSolid> sweptDisks, AffineTransform3 placement, double scaleFactor, ref Status status);

    void CreateFreeform(IFamilyDocument familyDocument, ISolidGeometry solid, string layer, Material material, ref Status status);

    bool CreateTexturedShell(IFamilyDocument familyDoc, FacetedBRepWithTexture geometry, ref Status status);

    // What the process-all use case drives beside the element loads: the templates and bindings
    // checked up front, families built and placed, mesh direct shapes, the pass-3 openings and
    // roof fitting, and the pass summaries.

    /// <summary>Throws FamilyTemplateMissingException for the first template that is not there.</summary>
    void EnsureFamilyTemplatesExist();

    void EnsureEntityProductInformationBindings();

    /// <summary>
    /// Takes the family document the transaction works on.
    /// </summary>
    ITransaction StartNewTransaction(string transactionName, IFamilyDocument familyDoc);

    IFamilyDocument GetActiveFamilyDocument();

    string GetUniqueFamilyName(IFamilyDocument familyDoc, string baseName);

    /// <summary>
    /// ifcClassName is optional and defaults to null.
    /// </summary>
    IFamilyDocument NewFamilyDocument(string name, string ifcClassName = null);

    /// <summary>
    /// revitCategoryOverride, when given, is a category id passed beside the IFC class name and
    /// guid.
    /// </summary>
    void SetCategory(IFamilyDocument domainFamilyDoc, string ifcClassName, string guid, long? revitCategoryOverride = null);

    /// <summary>
    /// The nullable result is the symbol reference that PlaceFamilyInstance and
    /// PlaceFamilyInstancesBatch take.
    /// </summary>
    FamilySymbolRef? CreateFamilySymbol(IFamilyDocument hostFamilyDoc, IFamilyDocument nestedFamilyDoc, string name, string typeName, ref Status status);

    void PlaceFamilyInstance(IFamilyDocument hostFamilyDoc, FamilySymbolRef symbolRef, AffineTransform3 placement, EntityProductInformation entityInformation, ref Status status);

    /// <summary>
    /// Each tuple also carries an optional base elevation in feet and the id of the source entity
    /// it came from.
    /// </summary>
    void PlaceFamilyInstancesBatch(
        IFamilyDocument hostFamilyDoc,
        IReadOnlyList<(FamilySymbolRef symbolRef, AffineTransform3 placement, EntityProductInformation entityInformation, double? baseElevationFeet, long sourceEntityId)> placements,
        ref Status status);

    bool CreateMeshDirectShape(IFamilyDocument familyDoc, Entity entity, ref Status status);

    /// <summary>
    /// Works without a family document, unlike CreateMeshDirectShape, and takes a type name, type
    /// key and optional category override instead.
    /// </summary>
    bool CreateMeshDirectShapes(Entity entity, string typeName, string typeKey, long? categoryOverride, ref Status status);

    void CreateWallOpeningsForUnmatchedHoles(ref Status status);

    void FitWallsToRoofs(IProgressReporter progressReporter);

    void LogHoleRegistrySummary(string phase);

    void LogLevelSummary();
}
