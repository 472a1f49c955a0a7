using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

/// <summary>Gives the active document only when it is a valid project model (not a family).</summary>
internal static class ActiveDocumentGuard
{
    public static bool TryGetModelDocument(UIApplication app, out Document? doc)
    {
        doc = app.ActiveUIDocument?.Document;
        // A document that is null, closed or a family document yields false; callers must check
        // the result before using doc.
        return doc is not null && doc.IsValidObject && !doc.IsFamilyDocument;
    }
}
