using Autodesk.Revit.DB;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.FamilyRepository
{
    /// <summary>
    /// Gives a family its category. A category Revit does not allow for a loadable family
    /// (walls, floors, roofs …) falls back to Generic Models; the caller reports the fallback.
    /// </summary>
    public static class FamilyCategoryAssigner
    {
        public sealed record Assignment(BuiltInCategory Category, bool FellBack, string RequestedName);

        /// <summary>Sets the family's category; must run inside a transaction of the family document.</summary>
        public static Assignment Assign(FamilyDocument familyDocument, BuiltInCategory requested)
        {
            var document = familyDocument.Document;
            var requestedCategory = document.Settings.Categories[requested];
            var requestedName = requestedCategory?.Name ?? requested.ToString();
            try
            {
                document.OwnerFamily.FamilyCategory = requestedCategory;
                familyDocument.Category = requested;
                return new Assignment(requested, false, requestedName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                document.OwnerFamily.FamilyCategory = document.Settings.Categories[BuiltInCategory.OST_GenericModel];
                familyDocument.Category = BuiltInCategory.OST_GenericModel;
                return new Assignment(BuiltInCategory.OST_GenericModel, true, requestedName);
            }
        }
    }
}
