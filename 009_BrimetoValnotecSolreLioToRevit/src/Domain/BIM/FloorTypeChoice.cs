namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

/// <summary>
/// The Revit floor type a ValnoTec floor becomes, and whether that type already exists to be reused or must be made.
/// </summary>
public readonly record struct FloorTypeChoice(string Name, bool ReuseExisting);
