using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs;

/// <summary>
/// Information about where a material is used on an element.
/// </summary>
public class MaterialLocationInfo
{
    /// <summary>
    /// MaterialId defaults to InvalidElementId rather than null, so callers test against that
    /// sentinel.
    /// </summary>
    public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

    public string MaterialName { get; set; } = string.Empty;

    public string Location { get; set; } = string.Empty;

    public string LocationLabel { get; set; } = string.Empty;

    public bool IsNativeParameter { get; set; }

    public bool IsInstanceParameter { get; set; }
}
