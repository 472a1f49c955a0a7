using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;

/// <summary>
/// The model the import reads from (the parsed .trb file).
/// </summary>
public interface ISourceRepository
{
    /// <summary>Reads the model into <see cref="Elements"/>.</summary>
    void Init(IProgressReporter progressReporter);

    /// <summary>The elements read, roots first.</summary>
    List<IElement> Elements { get; }

    /// <summary>The number of progress steps the import of <see cref="Elements"/> takes.</summary>
    int GetTotalProgressCount();

    (int entityCount, int geometryCount) GetImportStatistics();
}
