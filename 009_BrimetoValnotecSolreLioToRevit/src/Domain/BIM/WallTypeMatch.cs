/*
 * How a wall type was matched: free, exact, layout, or other.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.BIM;

public enum WallTypeMatch
{
  Free,
  Exact,
  Layout,
  Other,
}
