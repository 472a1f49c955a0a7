/*
 * Immutable records that report floor loop processing: counts of needle pieces and repaired or
 * unrepaired loops, coincident piece details, and refused segment repairs keyed by an integer.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public sealed record RefusedSegmentRepair(
    IReadOnlyList<FloorSegment> Pieces,
    bool Unchanged);

public sealed record CoincidentPiece(int Points, int Holes, double AreaSquareFeet, int ContainerPoints);

public sealed record FloorLoopsResult(
    int NeedlePieces,
    int RepairedLoops,
    IReadOnlyList<CoincidentPiece> CoincidentPieces,
    int NotRepairedLoops,
    IReadOnlyDictionary<int, RefusedSegmentRepair> Refused);
