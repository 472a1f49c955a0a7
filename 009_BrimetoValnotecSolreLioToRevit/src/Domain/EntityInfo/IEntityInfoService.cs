/*
 * Requests view isolation or hiding, element edits, family type lists and type changes; every
 * method returns void and the view target ids are nullable.
 */
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.EntityInfo;

public interface IEntityInfoService
{
  void RequestViewOperation(ViewOperation operation, long? targetElementId, long? targetCategoryId);

  void RequestEdit(EntityEditRequest request);

  void RequestFamilyTypesFetch(long categoryId);

  void RequestFamilyTypeChange(IReadOnlyList<long> targetElementIds, long targetSymbolId);
}
