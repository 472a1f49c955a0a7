namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class ImportSourceExtensions
{
    /// <summary>The value logged for the import source; a source not listed reports "unknown".</summary>
    public static string ToAnalyticsValue(this ImportSource source) => source switch
    {
        ImportSource.Local => "local",
        ImportSource.TrimbleConnect => "connect",
        ImportSource.Warehouse3D => "warehouse_3d",
        _ => "unknown"
    };
}
