using System.Collections.Generic;
using Tekla.Common.Geometry;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model
{
    /// <summary>
    /// A 3D cell of the curtain wall grid that holds non-glass content: a plain panel,
    /// a door (hollow rectangle in the panel plane bounding the door recess), an embedded
    /// element (picture), or a one- or two-sided sloping wall (revealing interior material).
    /// Cells sit at uneven depths when several are stacked in one wall, so each carries its
    /// own world-space centre — the depth position follows Centre.Z (X = width, Z = height).
    /// </summary>
    public record CurtainWallEmptyCell(
        Vector3 Centre,
        double WidthFt,
        double HeightFt,
        Material Material = null,
        bool IsDoor = false,
        bool IsPicture = false,
        bool IsFlipped = false,
        bool IsSloped = false,
        bool IsSwitched = false);

    /// <summary>
    /// A 3D cell whose panel is a glass unit. Its size and centre depth are exact, taken
    /// from the model's own glazing grids — a stacked wall's glass cells sit at different
    /// depths, and the frames follow these centres.
    /// </summary>
    public record CurtainWallGlassCell(
        Vector3 Centre,
        double WidthFt,
        double HeightFt,
        Material Material);

    /// <summary>
    /// Everything a grid-type curtain wall needs, derived from its glazing grids and parts:
    /// a substructure of mullion posts and transoms together with the frames of glass and
    /// empty cells — every cell its own part at its glass grid's own depth. Posts and
    /// transoms sit at the common mean depth of the wall's frames.
    /// </summary>
    public record CurtainWallPieceGrid(
        IReadOnlyList<CurtainWallMullionPost> Posts,
        IReadOnlyList<CurtainWallTransom> Transoms,
        CurtainWallFrame Frame = null,
        IReadOnlyList<CurtainWallEmptyCell> EmptyCells = null,
        IReadOnlyList<CurtainWallGlassCell> GlassCells = null)
    {
        /// <summary>A grid with no posts, transoms, frame or cells.</summary>
        public static CurtainWallPieceGrid None { get; } = new(
            new CurtainWallMullionPost[] { },
            new CurtainWallTransom[] { });
    }
}
