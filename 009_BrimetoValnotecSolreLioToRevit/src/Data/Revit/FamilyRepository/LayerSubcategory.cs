/*
 * Returns the subcategory of a built-in Revit category named after a cleaned layer name, creating
 * it only when absent, so cleaned-name matches share one subcategory.
 */
using Autodesk.Revit.DB;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository;

internal static class LayerSubcategory
{
    public static Category GetOrCreate(Document document, string layerName, BuiltInCategory category)
    {
        string sanitizedLayerName = Domain.Utils.SanitizeName(layerName);
            
        Category cat = document.Settings.Categories[category];

        if (!cat.SubCategories.Contains(sanitizedLayerName))
        {
            // Adding a subcategory changes the document, so the caller needs an open transaction.
            return document.Settings.Categories.NewSubcategory(cat, sanitizedLayerName );
        }

        return cat.SubCategories[sanitizedLayerName];
    }
}
