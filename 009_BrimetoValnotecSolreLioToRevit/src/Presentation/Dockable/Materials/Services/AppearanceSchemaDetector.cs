/*
 * Chooses the appearance schema definition for an asset's property snapshot. A BaseSchema string
 * property that the registry recognises by tag wins; otherwise the registry resolves from the
 * available keys, which may give null.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

using Autodesk.Revit.DB.Visual;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials.Services;

public static class AppearanceSchemaDetector
{
    public static SchemaDefinition? Detect(Dictionary<string, AssetProperty> props)
    {
        if (props.TryGetValue("BaseSchema", out var rawBaseSchema)
            && rawBaseSchema is AssetPropertyString baseSchemaString
            && AppearanceSchemaRegistry.ResolveBySchemaTag(baseSchemaString.Value) is { } resolvedByBaseSchema)
        {
            return resolvedByBaseSchema;
        }

        return AppearanceSchemaRegistry.ResolveByAvailableKeys(props.Keys);
    }
}
