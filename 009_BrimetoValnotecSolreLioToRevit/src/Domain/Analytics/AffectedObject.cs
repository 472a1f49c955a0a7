using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

/// <summary>
/// A source object the import did not build completely (<paramref name="Missing"/> false) or did
/// not build at all (true), with the Revit elements that stand for it.
/// </summary>
/// <param name="Id">The source object's id.</param>
/// <param name="Name">Its name; null when the object has none.</param>
/// <param name="Missing">True when Revit holds nothing for it.</param>
/// <param name="ElementIds">The Revit elements that represent it; empty when missing.</param>
public sealed record AffectedObject(long Id, string? Name, bool Missing, IReadOnlyList<long> ElementIds);
