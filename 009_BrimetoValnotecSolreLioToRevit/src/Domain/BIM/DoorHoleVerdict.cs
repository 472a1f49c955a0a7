namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// How a doorway-sized apex landed, with the wall it nearly cut and how far
/// off it missed when it didn't. The outcome decides the hole;
/// <paramref name="Rejection"/> is what a doorway nearly was, set only
/// where the two differ.
/// </summary>
public readonly record struct DoorHoleVerdict(
    DoorHoleOutcome Outcome,
    DoorwayRejection? Rejection = null)
{
    /// <summary>True for the two outcomes that mean a hole is cut.</summary>
    public bool IsCut => Outcome is DoorHoleOutcome.CutWithADoor or DoorHoleOutcome.CutWithNoDoor;
}
