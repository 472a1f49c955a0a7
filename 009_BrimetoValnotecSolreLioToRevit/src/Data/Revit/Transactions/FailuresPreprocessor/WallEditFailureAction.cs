/*
 * Choices for handling a wall-edit failure: dismiss it, roll back, unjoin, or leave it.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor;

internal enum WallEditFailureAction
{
  Dismiss,
  RollBack,
  Unjoin,
  Leave,
}
