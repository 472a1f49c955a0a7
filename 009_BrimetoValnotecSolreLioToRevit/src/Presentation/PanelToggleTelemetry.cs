using System;
using Microsoft.Extensions.DependencyInjection;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation;

/// <summary>
/// Safe wrapper for panel toggle analytics. Never throws into UI paths.
/// </summary>
internal static class PanelToggleTelemetry
{
	/// <summary>
	/// Invokes <paramref name="track"/> with <see cref="IAnalyticsService"/> when available.
	/// </summary>
	public static void Report(Action<IAnalyticsService> track)
	{
		try
		{
			// A missing service, or any exception from resolving it or from the callback, is
			// swallowed, so a tracking call never reaches the caller.
			var analytics = ServiceContainer.AuthenticationServiceProvider().GetService<IAnalyticsService>();
			if (analytics != null)
				track(analytics);
		}
		catch (Exception)
		{
			// Never block UI on analytics failures
		}
	}
}
