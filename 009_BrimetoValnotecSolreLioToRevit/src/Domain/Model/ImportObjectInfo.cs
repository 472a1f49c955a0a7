using System.Collections.Generic;
using System.Linq;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

/// <summary>
/// Represents information about an object that can be imported into Revit.
/// </summary>
/// <param name="ElementId">The element ID as string</param>
/// <param name="Name">The name/label of the element</param>
/// <param name="IfcClassName">The IFC class name</param>
/// <param name="Tag">The element tag</param>
/// <param name="PlaneCount">The number of planes/faces in the geometry</param>
/// <param name="ShapeType">The shape type of the geometry</param>
/// <param name="ObjectType">The object type because in SKP the IfcClassName can also be PERSPARRINST</param>
/// <param name="ClassByTag">Class needed by Door and Window object</param>
public record ImportObjectInfo(
    int ElementId,
    string Name,
    string IfcClassName,
    string Tag,
    int PlaneCount,
    ImportShapeType ShapeType,
    string ObjectType = "",
    string? ClassByTag = null);

/// <summary>
/// Represents a group of import objects that can be selected as a whole.
/// </summary>
/// <param name="Key">The unique key identifying this group (e.g., component GUID, door GUID+type, or class name)</param>
/// <param name="DisplayName">The display name for the group</param>
/// <param name="Items">The list of import objects in this group</param>
public record ImportObjectGroup(
    string Key,
    string DisplayName,
    IReadOnlyList<ImportObjectInfo> Items)
{
    /// <summary>
    /// Gets the total plane count for all items in the group.
    /// </summary>
    public int PlaneCount => Items.Sum(item => item.PlaneCount);

    /// <summary>
    /// Gets the number of items in the group.
    /// </summary>
    public int ObjectCount => Items.Count;
}
