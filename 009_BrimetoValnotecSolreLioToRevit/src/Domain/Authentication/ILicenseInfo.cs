/*
 * Read-only licence details, exposing only the plan name.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Authentication;

public interface ILicenseInfo
{
  string PlanName { get; }
}
