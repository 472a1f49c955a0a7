using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio;

/// <summary>
/// The SolreLio reader's assessment of a selection: the objects found and, for each geometry instance, its entity.
/// </summary>
internal sealed record ImportSelectionModel(
    IReadOnlyList<ImportObjectInfo>? Objects,
    int[]? GeometryInstanceToEntity);
