/*
 * View actions: isolate or hide a category or element, or reset.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.EntityInfo;

public enum ViewOperation
{
  IsolateCategory,
  HideCategory,
  IsolateElement,
  HideElement,
  Reset,
}
