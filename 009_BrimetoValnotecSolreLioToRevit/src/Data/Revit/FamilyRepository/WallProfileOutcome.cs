/*
 * Results of building a wall profile: shaped, approximated, a plain box, or refused.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

internal enum WallProfileOutcome
{
  Shaped,
  Approximated,
  Box,
  Refused,
}
