/*
 * Value kind of an appearance property: double, boolean, colour, texture or integer.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

public enum AppearancePropertyKind
{
  Double,
  Boolean,
  Color4,
  Texture,
  Integer,
}
