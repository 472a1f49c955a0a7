// Stand-in for the Revit host API (Autodesk.Revit.DB family editing and loading from a file), written from this
// project's callers; not the API itself. A family file is read as the stand-in's family template text (see
// Application.OpenDocumentFile).

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// Opens a family of this project for editing: a family document of the family's name and
        /// category. Refused while a transaction is open, as in the host.
        /// </summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A family cannot be edited while a transaction is open.");
            if (loadedFamily?.Document != this)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not in this document.");
            var familyDocument = new Document(loadedFamily.Name, Application);
            familyDocument.OwnerFamily = familyDocument.Add(new Family { Name = loadedFamily.Name, FamilyCategory = loadedFamily.FamilyCategory });
            return familyDocument;
        }

        /// <summary>
        /// Loads the family file into this document inside the open transaction: a Family of the
        /// file's family and a FamilySymbol per family type (one when it has none). A family of the
        /// same name is kept when the options allow it to be overwritten, and the load refused when not.
        /// </summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = null;
            if (!File.Exists(filename))
                return false;
            Document source = Application.OpenDocumentFile(filename);
            string name = source.OwnerFamily.Name;
            Family existing = elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (existing != null)
            {
                bool inUse = elements.Values.OfType<FamilyInstance>().Any(i => i.Symbol?.Family == existing);
                if (!familyLoadOptions.OnFamilyFound(inUse, out _))
                    return false;
                family = existing;
                return true;
            }
            family = AddCreated(new Family { Name = name, Category = source.OwnerFamily.FamilyCategory });
            family.FamilyCategory = source.OwnerFamily.FamilyCategory;
            IEnumerable<string> typeNames = source.FamilyManager.AllTypes.Count > 0 ? source.FamilyManager.AllTypes.Select(t => t.Name) : new[] { name };
            foreach (string typeName in typeNames)
                AddCreated(new FamilySymbol { Name = typeName, Family = family, FamilyName = name, Category = family.FamilyCategory });
            return true;
        }
    }
}
