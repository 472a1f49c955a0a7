/*
 * Appearance sections of a material, such as reflectivity, transparency and bump.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public enum AppearanceSection
{
  Reflectivity,
  Transparency,
  Cutouts,
  SelfIllumination,
  Bump,
  Tint,
  Surface,
  Translucency,
}
