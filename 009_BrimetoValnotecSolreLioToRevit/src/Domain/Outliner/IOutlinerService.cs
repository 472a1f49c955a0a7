/*
 * Requests an outliner rebuild by a grouping mode string, an element selection, or a context
 * operation.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Outliner;

public interface IOutlinerService
{
  void RequestOutlinerRebuild(string groupingMode);

  void RequestSelection(long elementId, string familyName, string typeName);

  void RequestContextOperation(OutlinerOperationRequest request);
}
