namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM
{
  /// <summary>
  /// Axis-aligned extent of a wall insert in the wall's vertical plane, expressed in wall-local coordinates. Uses
  /// <see cref="From"/> and <see cref="To"/> as the positions along the wall and
  /// <see cref="Bottom"/> and <see cref="Top"/> as the vertical bracket.
  /// </summary>
  public readonly record struct WallInsertExtent(double From, double To, double Bottom, double Top);
}
