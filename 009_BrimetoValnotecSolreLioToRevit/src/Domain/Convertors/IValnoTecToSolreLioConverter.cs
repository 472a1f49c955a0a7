using System.Threading;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;

/// <summary>
/// Converts a model file into a temporary SolreLio file and returns the result; it can be cancelled.
/// </summary>
public interface IValnoTecToSolreLioConverter
{
  SkpConversionResult ConvertToTempSolreLio(string skpFilePath, CancellationToken cancellationToken = default);
}
