/*
 * Run status passed by reference through the load calls: succeeded, error or cancelled.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public enum Status
{
  Succeeded,
  ErrorOccurred,
  Cancelled,
}
