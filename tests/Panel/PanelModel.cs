/*
 * Builds the small in-memory Revit project the panel tests share. The constructor adds two levels,
 * a 3D view, three family types and three placed instances to one Document through Document.Add.
 * It then wraps the Document in a UIApplication whose active UI document shows that view.
 * AddMaterial, in contrast, creates its material inside a transaction.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Brimeto.Tests.Panel
{
    /// <summary>
    /// A stand-in project for the panel's handlers: two levels, an active view, furniture and a door
    /// placed on them, a material with its appearance, and the UIApplication the host would hand a
    /// handler's Execute.
    /// </summary>
    internal sealed class PanelModel
    {
        public PanelModel()
        {
            Document = new Document("Panel project");
            Level1 = Document.Add(new Level { Name = "Level 1", Elevation = 0, Category = Category(BuiltInCategory.OST_Levels) });
            Level2 = Document.Add(new Level { Name = "Level 2", Elevation = 10, Category = Category(BuiltInCategory.OST_Levels) });
            View = Document.Add(new View { Name = "{3D}" });
            Chair = Document.Add(new FamilySymbol { Name = "Chair", FamilyName = "Chair", Category = Category(BuiltInCategory.OST_Furniture) });
            Table = Document.Add(new FamilySymbol { Name = "Table", FamilyName = "Table", Category = Category(BuiltInCategory.OST_Furniture) });
            Door = Document.Add(new FamilySymbol { Name = "Door", FamilyName = "Door", Category = Category(BuiltInCategory.OST_Doors) });
            ChairOnLevel1 = Place(Chair, Level1);
            ChairOnLevel2 = Place(Chair, Level2);
            DoorOnLevel1 = Place(Door, Level1);
            // Ui is built last, so its active UIDocument wraps the fully populated Document with
            // the 3D view active.
            Ui = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(Document) { ActiveView = View } };
        }

        public Document Document { get; }

        public Level Level1 { get; }

        public Level Level2 { get; }

        public View View { get; }

        public FamilySymbol Chair { get; }

        public FamilySymbol Table { get; }

        public FamilySymbol Door { get; }

        public FamilyInstance ChairOnLevel1 { get; }

        public FamilyInstance ChairOnLevel2 { get; }

        public FamilyInstance DoorOnLevel1 { get; }

        public UIApplication Ui { get; }

        /// <summary>
        /// Returns the document's own Category object for a built-in category. Every element here
        /// takes its category from this table.
        /// </summary>
        public Category Category(BuiltInCategory category) => Document.Settings.Categories[category];

        /// <summary>A material with the application's Generic appearance, made as the host makes them.</summary>
        public Material AddMaterial(string name)
        {
            using var transaction = new Transaction(Document, "Material");
            transaction.Start();
            var material = (Material)Document.GetElement(Material.Create(Document, name));
            // The first appearance asset the application offers becomes the base of a new
            // appearance element, named after the material and assigned to it.
            var generic = Ui.Application.GetAssets(Autodesk.Revit.DB.Visual.AssetType.Appearance)[0];
            material.AppearanceAssetId = AppearanceAssetElement.Create(Document, name + " appearance", generic).Id;
            // Gives every new material an empty description parameter, which the identity edit
            // later writes.
            material.AddParameter(BuiltInParameter.ALL_MODEL_DESCRIPTION, StorageType.String, "");
            transaction.Commit();
            return material;
        }

        /// <summary>
        /// The instance takes its category from the symbol and refers to the symbol and the level
        /// by id.
        /// </summary>
        private FamilyInstance Place(FamilySymbol symbol, Level level) =>
            Document.Add(new FamilyInstance { Category = symbol.Category, TypeId = symbol.Id, LevelId = level.Id });
    }
}
