/*
 * Holds one element's material details: its id, name and category, the current material id and
 * name, a proposed new material name, where the material sits, whether a native parameter holds
 * it, and its parameter type.
 */
using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

/// <summary>
/// Helper class to store element material information.
/// </summary>
public class ElementMaterialInfo
{
    public long ElementId { get; set; }

    public ElementId? CurrentMaterialId { get; set; }

    public string ElementName { get; set; } = string.Empty;

    public string ElementCategory { get; set; } = string.Empty;

    public string CurrentMaterialName { get; set; } = string.Empty;

    public string NewMaterialName { get; set; } = string.Empty;

    /// <summary>
    /// Has no initializer, so unlike the other strings it starts as null until assigned.
    /// </summary>
    public string MaterialLocation { get; set; }

    public bool IsNativeParameter { get; set; }

    /// <summary>
    /// Defaults to "Instance"; the other value used with it is "Type".
    /// </summary>
    public string ParameterType { get; set; } = "Instance";
}
