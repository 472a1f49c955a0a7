namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// One storey of the import, and where it stands.
/// </summary>
/// <param name="Name">The storey's label.</param>
/// <param name="ElevationFeet">The storey's elevation, in feet.</param>
/// <param name="FromWrittenElevation">Whether the elevation is the storey's written elevation rather than its placement.</param>
public sealed record StoreyHeight(string Name, double ElevationFeet, bool FromWrittenElevation);
