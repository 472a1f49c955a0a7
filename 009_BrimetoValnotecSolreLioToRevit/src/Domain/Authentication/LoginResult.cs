/*
 * Outcome of a login attempt, separating missing licence, network failure and cancellation.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;

public enum LoginResult
{
  Success,
  NoLicense,
  NetworkError,
  Cancelled,
  Failed,
}
