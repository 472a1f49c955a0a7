/*
 * Choices for handling a roof transaction failure: dismiss it, roll back, or leave it.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions.FailuresPreprocessor;

internal enum RoofFailureAction
{
  Dismiss,
  RollBack,
  Leave,
}
