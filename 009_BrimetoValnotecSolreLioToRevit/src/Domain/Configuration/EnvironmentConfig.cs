/*
 * Fixed settings for the Revit add-in: service endpoints for Trimble Connect, entitlements and
 * analytics, plus identifiers for two dockable panes.
 */
using System;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Configuration;

/// <summary>
/// Revit-side environment constants.
/// </summary>
public static class EnvironmentConfig
{
    public const bool IsProduction = true;

    public const string TidClientId = "YOUR_TID_CLIENT_ID";
    public const string ConnectApiBaseUrl = "https://app.connect.trimble.com/tc/api/2.0";
    /// <summary>
    /// Repeats the ConnectApiBaseUrl value in full, so changing that base does not update this
    /// address.
    /// </summary>
    public const string ConnectRegionsUrl = "https://app.connect.trimble.com/tc/api/2.0/regions";
    public const string ConnectWebUrl = "https://web.connect.trimble.com?isEmbedded=true";
    public const string EntitlementBaseUrl = "https://cloud.api.trimble.com/business-systems/ems-transition-layer/4.1/entitlements/licenses";
    public const string AnalyticsEventUrl = "https://api.valnotec.com/analytics/v2/event";
    public const string UpdateManifestUrl = "";

    /// <summary>
    /// Guid cannot be const, so these pane identifiers are static readonly fields.
    /// </summary>
    public static readonly Guid TrimbleConnectDockPaneId = new("7c4e8f2a-9d31-4b85-be6c-1209f7a3e4d1");
    public static readonly Guid ValnoTecPanelDockPaneId   = new("c41ea7a5-839b-46ff-8b3b-aeb0b5f45e6f");
}
