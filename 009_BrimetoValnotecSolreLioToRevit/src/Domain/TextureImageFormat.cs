/*
 * Texture image formats: PNG or BMP.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

public enum TextureImageFormat
{
  Png,
  Bmp,
}
