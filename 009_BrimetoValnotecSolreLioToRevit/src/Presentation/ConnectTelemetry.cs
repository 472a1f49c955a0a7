using System;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Data.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation;

/// <summary>
/// Safe wrapper for the Connect operation analytics. Never throws into the publish or download paths.
/// </summary>
internal static class ConnectTelemetry
{
	/// <summary>Reports a failed Connect operation; the project id is hashed before it leaves.</summary>
	public static void ReportOperationFailed(string operation, string exceptionType, string errorMessage, string rawProjectId)
	{
		try
		{
			var provider = ServiceContainer.AuthenticationServiceProvider();
			provider.GetService<IAnalyticsService>()?.TrackConnectOperationFailed(
				operation, exceptionType, errorMessage, provider.GetService<Anonymizer>()?.HashProjectId(rawProjectId));
		}
		catch (Exception)
		{
			// Never block the operation on analytics failures
		}
	}
}
