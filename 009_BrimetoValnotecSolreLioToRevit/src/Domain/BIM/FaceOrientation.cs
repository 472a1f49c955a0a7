/*
 * Classifies a face as horizontal, vertical, or slanted between the two.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum FaceOrientation
{
  Horizontal,
  Vertical,
  Slanted,
}
