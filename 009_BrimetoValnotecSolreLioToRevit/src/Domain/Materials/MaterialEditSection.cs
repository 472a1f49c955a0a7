/*
 * Which part of a material an edit targets, including renaming.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

public enum MaterialEditSection
{
  Identity,
  Graphics,
  Physical,
  Thermal,
  Rename,
}
