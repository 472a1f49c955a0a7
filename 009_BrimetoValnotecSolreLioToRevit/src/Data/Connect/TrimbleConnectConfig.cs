/*
 * Compile-time URLs for the Connect REST API base and its regions list, the embedded Connect web
 * client, and the WebView2 runtime installer download.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Data.Connect;

public static class TrimbleConnectConfig
{
  public const string ApiBaseUrl = "https://app.connect.trimble.com/tc/api/2.0";
  public const string RegionsUrl = "https://app.connect.trimble.com/tc/api/2.0/regions";
  public const string WebUrl = "https://web.connect.trimble.com?isEmbedded=true";
  public const string WebView2RuntimeInstallUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
}
