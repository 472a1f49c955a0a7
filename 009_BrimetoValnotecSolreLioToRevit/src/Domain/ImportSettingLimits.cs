/*
 * Lower and upper limits for two import settings, faces for floor processing and shapes per
 * family, each from 1 to 5000.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

public static class ImportSettingLimits
{
  public const int MinFacesForFloorProcessing = 1;
  public const int MaxFacesForFloorProcessing = 5000;
  public const int MinShapesPerFamily = 1;
  public const int MaxShapesPerFamily = 5000;
}
