namespace Brimeto.Valnotec.SolreLioToRevit.Data.TID;

/// <summary>
/// Centralized authentication constants shared across the application.
/// </summary>
public static class TrimbleAuthenticationConfig
{
    /// <summary>
    /// Client identifier registered with the identity provider.
    /// </summary>
    public const string ClientId = "YOUR_CLIENT_ID";

    /// <summary>
    /// OAuth scopes required by the application.
    /// </summary>
    public static readonly string[] Scopes = ["RevitExporter_Interoperability", "connect"];

    /// <summary>
    /// File name used to store persisted authentication state.
    /// </summary>
    public const string StorageConfigFileName = "Authentication.config";

    /// <summary>
    /// Browser height for the login dialog.
    /// </summary>
    public const int BrowserHeight = 800;

    /// <summary>
    /// Browser width for the login dialog.
    /// </summary>
    public const int BrowserWidth = 900;

    /// <summary>
    /// Static salt bytes for password encryption.
    /// </summary>
    public static readonly byte[] StorageSalt = System.Text.Encoding.UTF8.GetBytes("YOUR_STORAGE_SALT");

    /// <summary>
    /// The feature ID required for Revit plugin access.
    /// </summary>
    public const string RequiredFeatureId = "FEA-SKP-RVT-PLTN";

    /// <summary>
    /// The base URL for fetching license entitlements.
    /// </summary>
    public const string EntitlementBaseUrl = "https://licensing-api.example/business-systems/ems-transition-layer/4.1/entitlements/licenses";
}
