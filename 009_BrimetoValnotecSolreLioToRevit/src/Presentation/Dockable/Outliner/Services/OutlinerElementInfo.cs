namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner.Services
{
    /// <summary>
    /// Attribute model for one Outliner element produced by
    /// <see cref="OutlinerElementSource"/> — the element itself plus the
    /// display attribute facts the Outliner tree is built from. Pure data:
    /// no <c>Level</c> (the level is resolved by the caller).
    /// </summary>
    /// <param name="Element">The Revit element this became the holder for.</param>
    /// <param name="FamilyName">FamilySymbol.Family.Name (or a generic fallback name).</param>
    /// <param name="TypeName">The type's Name (or a generic fallback name).</param>
    /// <param name="IsSystemFamily">True for a system-family entry.</param>
    /// <param name="Source">Data origin, e.g. "ValnoTec" or "Revit".</param>
    /// <param name="Kind">The kind of holder the element was tallied as.</param>
    internal readonly record struct OutlinerElementInfo(
        Autodesk.Revit.DB.Element Element,
        string FamilyName,
        string TypeName,
        bool IsSystemFamily,
        string Source,
        OutlinerElementKind Kind);
}
