/*
 * Categories of material properties shown in the materials panel.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

public enum MaterialCategory
{
  Identity,
  Graphics,
  Appearance,
  Physical,
  Thermal,
  Custom,
}
