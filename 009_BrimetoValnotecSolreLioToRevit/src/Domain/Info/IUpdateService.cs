/*
 * Checks for updates against the installed version asynchronously with optional cancellation, and
 * exposes an IsEnabled flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Info;

public interface IUpdateService
{
  bool IsEnabled { get; }

  Task<UpdateCheckResult> CheckAsync(Version installedVersion, CancellationToken cancellationToken = default);
}
