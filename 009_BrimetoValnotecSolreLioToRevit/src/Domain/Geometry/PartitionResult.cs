namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Geometry;

/// <summary>
/// The outcome of splitting a refused group: the parts that built, the single items that could not be
/// built on their own, and the items left untried once the part limit was reached.
/// </summary>
public sealed record PartitionResult<T>(
    IReadOnlyList<IReadOnlyList<T>> Parts,
    IReadOnlyList<T> LeftOut,
    IReadOnlyList<T> Untried);
