/*
 * Requests for a target element's materials, material detail, material and appearance edits, the
 * material manager, mapping, keynote entries and fill patterns; every method returns void, so
 * results reach callers by other means.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

public interface IMaterialsService
{
  void RequestMaterials(long targetElementId);

  void RequestMaterialDetail(long materialId);

  void RequestMaterialEdit(MaterialEditRequest request);

  void RequestAppearanceEdit(AppearanceEditRequest request);

  void RequestOpenMaterialManager();

  void RequestMapMaterials(long materialId);

  void RequestKeynoteEntries();

  void RequestFillPatterns();
}
