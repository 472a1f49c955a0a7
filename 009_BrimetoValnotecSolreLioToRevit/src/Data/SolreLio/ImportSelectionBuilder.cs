/*
 * Builds the import selection from a parsed model. It records each geometry instance's entity id
 * in instance order, groups instances by entity, and adds one row per entity that has at least one
 * instance. The byte-array overload parses first, then hands off to the model overload.
 */
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Extensions;
using Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Technology.SolreLio;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.SolreLio;

internal static class ImportSelectionBuilder {


    public static ImportSelectionModel Build(SolreLioModel model) {
        var instances = model.GeometryInstances;
        var entityIds = new int[instances.Count];
        var instancesByEntity = new Dictionary<int, List<GeometryInstance>>();

        for (int i = 0; i < instances.Count; i++) {
            // The cast lets ids key the dictionary and match the 0..Entities.Count-1 scan below;
            // ids outside that range are grouped but never get a row.
            int entityId = (int)instances[i].EntityId;
            entityIds[i] = entityId;
            if (!instancesByEntity.TryGetValue(entityId, out var list)) {
                list = [];
                instancesByEntity[entityId] = list;
            }
            list.Add(instances[i]);
        }

        var types = model.GetObjectTypes();
        var rows = new List<ImportObjectInfo>();
        for (int entityId = 0; entityId < model.Entities.Count; entityId++) {
            if (!instancesByEntity.TryGetValue(entityId, out var entityInstances)
                || entityInstances.Count == 0) { continue; }
            string ifcName = model.GetIfcName(entityId);
            string? tag = model.GetTag(entityInstances);
            string? opening = OpeningTagRule.ClassFor(ifcName, tag);
            int faceCount = 0;
            // Faces are summed over all of the entity's instances, e.g. instances with 6 and 4
            // faces give 10.
            foreach (var instance in entityInstances) { faceCount += model.GetFaceCount(instance); }
            rows.Add(new ImportObjectInfo(
                entityId,
                model.GetEntityName(entityId),
                ifcName,
                tag,
                faceCount,
                ImportSelectionDefaults.DefaultShapeType(opening ?? ifcName),
                types.GetValueOrDefault(entityId, string.Empty),
                opening));
        }

        return new ImportSelectionModel(rows, entityIds);
    }

    public static ImportSelectionModel Build(byte[] trbBytes) {
        // A parse failure throws instead of producing an empty selection.
        if (!Technology.SolreLio.Model.TryParse(trbBytes, out var raw)) {
            throw new System.IO.InvalidDataException("Model is not loaded.");
        }
        return Build(new SolreLioModel(raw));
    }
}
