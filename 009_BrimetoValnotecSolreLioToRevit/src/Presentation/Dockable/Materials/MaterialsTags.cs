/*
 * String tags naming parts of the materials panel: the main graphics tag, surface and cut tags,
 * appearance tags, a colour swatch, and the Select and Edit tabs; lookups by these strings depend
 * on exact text.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public static class MaterialsTags
{
  public const string GraphicsMain = "Main";
  public const string SurfaceFg = "SurfaceFg";
  public const string SurfaceBg = "SurfaceBg";
  public const string CutFg = "CutFg";
  public const string CutBg = "CutBg";
  public const string AppearGeneric = "AppearGeneric";
  public const string AppearSelfIllum = "AppearSelfIllum";
  public const string Color4Swatch = "Color4Swatch";
  public const string SelectTab = "Select";
  public const string EditTab = "Edit";
}
