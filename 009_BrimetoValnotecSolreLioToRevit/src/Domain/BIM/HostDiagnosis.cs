namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// What a rejected host nearly was, and how far off it missed on each axis
/// (Metres; 0 where the wall already passed).
/// </summary>
public readonly record struct HostDiagnosis(
    HostRejection? Reason,
    double LateralGap,
    double SpanGap,
    double VerticalGap);


/// <summary>
/// The wall an opening nearly claimed and how far off it missed — so a doorway
/// that became no hole says which wall it nearly cut, and by how much.
/// </summary>
public sealed record NearestWall(WallCandidate Wall, HostDiagnosis Diagnosis);
