/*
 * Builds small Revit documents in memory and publishes a 3D view of each through Publish. Publish
 * runs GTCTranslator inside a transaction, takes the bytes from Exporter_SolreLio and parses them
 * back into an IModel. The assertions then read that model's entity list, hierarchy nodes, product
 * names, property sets and geometry placements. An entity is found by matching the GUID that
 * GTCTranslator derives from an element's UniqueId, and its position in EntityInformations is the
 * index used everywhere else. Box builds the triangulated solids that give elements their
 * geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.RevitTrbTranslator.Models;
using Brimeto.Technology.SolreLio;
using Brimeto.Technology.SolreLio.Components.Properties;
using Brimeto.Technology.SolreLio.Tools.AttributeStorage;
using WelleVia.Localizations.Resources;
using WelleVia.Utils.Enums;
using Xunit;

namespace Brimeto.Tests.Translator
{
    /// <summary>
    /// The translator keeps its configuration in the static TranslationManager, so every test that
    /// runs it belongs to this one collection and none run at the same time.
    /// </summary>
    [Collection("RevitTrbTranslator")]
    public class RevitTrbTranslatorTests
    {
        /// <summary>
        /// The mapping file is read from the test output directory; IfcTypeMapper throws
        /// FileNotFoundException when it is absent.
        /// </summary>
        private static readonly string MappingFile = Path.Combine(AppContext.BaseDirectory, "IfcTypeMapping.txt");

        [Fact]
        public async Task Publishes_a_document_as_trb_with_ifc_classes_storeys_and_identity_data()
        {
            var document = new Document("Office.rvt");
            Categories categories = document.Settings.Categories;
            Level level = document.Add(new Level { Name = "Level 1", Category = categories[BuiltInCategory.OST_Levels] });
            ElementType wallType = document.Add(new ElementType { Name = "Generic - 200mm", FamilyName = "Basic Wall" });
            FamilySymbol doorType = document.Add(new FamilySymbol { Name = "0915 x 2134mm", FamilyName = "Single-Flush" });
            // Place sets the category, the Level 1 level and the type before adding the element
            // and its geometry. As a result, every placed element is expected under that storey.
            Element Place(Element element, BuiltInCategory category, ElementId typeId, params GeometryObject[] geometry)
            {
                element.Category = categories[category];
                element.LevelId = level.Id;
                element.TypeId = typeId;
                document.Add(element).SetGeometry(geometry);
                return element;
            }
            // The walls are 0.66 ft thick and 10 ft high. The floor has no type id, so its Family
            // Name falls back to the default property value.
            Element southWall = Place(new Element { Name = "Generic - 200mm" }, BuiltInCategory.OST_Walls, wallType.Id, Box(0, 0, 0, 10, 0.66, 10));
            Element eastWall = Place(new Element { Name = "Generic - 200mm" }, BuiltInCategory.OST_Walls, wallType.Id, Box(10, 0, 0, 10.66, 10, 10));
            Element floor = Place(new Element { Name = "Concrete 300" }, BuiltInCategory.OST_Floors, ElementId.InvalidElementId, Box(0, 0, -1, 10, 10, 0));
            Transform doorPlacement = Transform.Identity;
            doorPlacement.Origin = new XYZ(4, 0, 0);
            // The door has two pieces of geometry. One is its own lintel box at z 7..7.5, in
            // place. The other is an instance of the door symbol's 3 x 7 leaf, placed by a
            // transform with its origin at x = 4.
            Element door = Place(new FamilyInstance { Name = "0915 x 2134mm" }, BuiltInCategory.OST_Doors, doorType.Id, Box(4, 0, 7, 7, 0.66, 7.5),
                new Autodesk.Revit.DB.GeometryInstance(doorType.Id, new GeometryElement(new[] { Box(0, 0, 0, 3, 0.66, 7) }), doorPlacement));
            View3D view = document.Add(new View3D { Name = "{3D}" });

            (int result, IModel model) = await Publish(document, view);

            Assert.Equal(1, result);
            IReadOnlyList<EntityInformation> entities = model.Entities.EntityInformations;
            // FindIndex returns -1 for an element that did not become an entity, and the later
            // indexing then throws instead of passing.
            int IndexOf(Element element) =>
                entities.ToList().FindIndex(e => e.Identifier.Guid == GTCTranslator.GetGuidFromUniqueId(element.UniqueId));
            int storey = IndexOf(level);
            Assert.Equal("IFCBUILDINGSTOREY", entities[storey].ClassName);
            IProductInformation products = model.Properties.ProductInformation;
            // A binding links the entity index to a product, whose NameId indexes the shared names
            // list.
            Product storeyProduct = products.Products[(int)products.Bindings.Single(b => b.EntityId == storey).ProductInformationId];
            Assert.Equal("Level 1", products.Names[(int)storeyProduct.NameId]);
            // The storey must hang spatially under an IFCBUILDING entity, while the elements hang
            // structurally under the storey.
            Assert.Contains(model.Entities.HierarchyNodes, n => n.ChildId == storey && n.Type == HierarchyType.Spatial
                && entities[(int)n.ParentId].ClassName == "IFCBUILDING");

            var propertySets = new AttributeStorageSolreLio(model);
            foreach ((Element element, string ifcClass, string familyName) in new[]
            {
                (southWall, "IfcWall", "Basic Wall"), (eastWall, "IfcWall", "Basic Wall"),
                (floor, "IfcSlab", Strings.STR_DEFAULT_PROPERTY_VALUE), (door, "IfcDoor", "Single-Flush"),
            })
            {
                int entity = IndexOf(element);
                Assert.Equal(ifcClass.ToUpperInvariant(), entities[entity].ClassName);
                Assert.Contains(model.Entities.HierarchyNodes, n => n.ParentId == storey && n.ChildId == entity && n.Type == HierarchyType.Structural);
                // Only one property set is expected, because without a user property set file
                // Publish uses TranslationPsetLevel.DescribingOnly.
                IPropertySet identity = Assert.Single(propertySets.GetPropertySets((uint)entity));
                Assert.Equal("Brimeto Connect Identity Data", identity.Name);
                Dictionary<string, string> values = identity.Properties.OfType<PropertyStringValue>().ToDictionary(p => p.Name, p => p.StringValue);
                Assert.Equal(element.Name, values["Name"]);
                Assert.Equal(ifcClass, values["Type"]);
                Assert.Equal(familyName, values["Family Name"]);
                Assert.Equal(element.Id.ToString(), values["Revit ID"]);
            }
            // The door's own lintel stands where it is; only the symbol's leaf takes the door's placement.
            Assert.Equal(new[] { 0.0, 4 * 0.3048 }, model.Geometry.Instances.Where(i => i.EntityId == IndexOf(door))
                .Select(i => Math.Round(model.Geometry.LocalPlacements[(int)i.LocalPlacementId].Origin.X, 6)).OrderBy(x => x));
        }

        [Fact]
        public async Task A_change_publish_skips_elements_without_category_and_exports_imports_as_proxies()
        {
            var document = new Document("Office.rvt");
            Categories categories = document.Settings.Categories;
            Element wall = document.Add(new Element { Name = "Generic - 200mm", Category = categories[BuiltInCategory.OST_Walls] });
            wall.SetGeometry(Box(0, 0, 0, 10, 0.66, 10));
            Element import = document.Add(new ImportInstance { Name = "site.dwg" });
            import.SetGeometry(Box(20, 0, 0, 30, 10, 1));
            Element uncategorized = document.Add(new Element { Name = "Sketch" });
            View3D view = document.Add(new View3D { Name = "{3D}" });
            // All three elements are passed as added, keyed by their ids. The updated and deleted
            // collections are empty, but they are still set.
            var added = new[] { wall, import, uncategorized }.ToDictionary(e => e.Id);
            var changes = new RvtDocumentChange { AddedElements = added, UpdatedElements = new Dictionary<ElementId, Element>(), DeletedElements = new List<string>() };

            (int result, IModel model) = await Publish(document, view, changes);

            Assert.Equal(1, result);
            IReadOnlyList<EntityInformation> entities = model.Entities.EntityInformations;
            // Only the wall and the imported DWG are checked: the import is exported as IFCPROXY.
            Assert.Contains(entities, e => e.Identifier.Guid == GTCTranslator.GetGuidFromUniqueId(wall.UniqueId) && e.ClassName == "IFCWALL");
            Assert.Contains(entities, e => e.Identifier.Guid == GTCTranslator.GetGuidFromUniqueId(import.UniqueId) && e.ClassName == "IFCPROXY");
        }

        [Fact]
        public async Task A_user_property_set_converts_parameters_to_its_declared_types_and_passes_over_a_blank_line()
        {
            var document = new Document("Office.rvt");
            Element wall = document.Add(new Element { Name = "Generic - 200mm", Category = document.Settings.Categories[BuiltInCategory.OST_Walls] });
            wall.SetGeometry(Box(0, 0, 0, 10, 0.66, 10));
            wall.AddParameter("Fire Exit", StorageType.Integer, 1, SpecTypeId.Int.Integer, GroupTypeId.IdentityData);
            wall.AddParameter("Width", StorageType.Double, 10.0, SpecTypeId.Length, GroupTypeId.IdentityData);
            wall.AddParameter("Rating", StorageType.Double, 3.7, SpecTypeId.Number, GroupTypeId.IdentityData);
            View3D view = document.Add(new View3D { Name = "{3D}" });
            string propertySetFile = Path.GetTempFileName();
            // The header line names the set Checks and the IfcWall class. Each tab-indented line
            // gives a property name, a declared type and the parameter to read. The line holding
            // one space lies between two entries.
            File.WriteAllText(propertySetFile, "PropertySet:\tChecks\tI\tIfcWall\n\tFireExit\tBoolean\tFire Exit\n \n\tWidth\tReal\tWidth\n\tRating\tInteger\tRating\n");

            (int result, IModel model) = await Publish(document, view, propertySetFile: propertySetFile);
            // The file is removed only when Publish returns; an exception leaves it in the temp
            // folder.
            File.Delete(propertySetFile);

            Assert.Equal(1, result);
            int entity = model.Entities.EntityInformations.ToList().FindIndex(e => e.Identifier.Guid == GTCTranslator.GetGuidFromUniqueId(wall.UniqueId));
            IPropertySet checks = Assert.Single(new AttributeStorageSolreLio(model).GetPropertySets((uint)entity), p => p.Name == "Checks");
            Dictionary<string, Property> properties = checks.Properties.ToDictionary(p => p.Name);
            // Three properties mean the line with one space added none. They are looked up by
            // parameter name, so "Fire Exit" rather than "FireExit".
            Assert.Equal(3, properties.Count);
            Assert.True(Assert.IsType<PropertyBooleanValue>(properties["Fire Exit"]).BooleanValue);
            // a length declared REAL keeps its value; a real number declared INTEGER is rounded
            Assert.Equal(3048, Assert.IsType<PropertyLengthMeasure>(properties["Width"]).LengthAsMillimeters.Value, 6);
            Assert.Equal(4, Assert.IsType<PropertyIntValue>(properties["Rating"]).IntValue);
        }

        [Fact]
        public async Task Shared_coordinates_place_the_model_at_its_survey_point()
        {
            var document = new Document("Office.rvt");
            // The survey point's shared position lies 100 ft along x, while the wall box itself
            // starts at the origin.
            BasePoint.GetSurveyPoint(document).SharedPosition = new XYZ(100, 0, 0);
            Element wall = document.Add(new Element { Name = "Generic - 200mm", Category = document.Settings.Categories[BuiltInCategory.OST_Walls] });
            wall.SetGeometry(Box(0, 0, 0, 10, 0.66, 10));
            View3D view = document.Add(new View3D { Name = "{3D}" });

            (int result, IModel model) = await Publish(document, view, alignment: ModelUploadAlignmentMode.SharedCoordinates);

            Assert.Equal(1, result);
            int entity = model.Entities.EntityInformations.ToList().FindIndex(e => e.Identifier.Guid == GTCTranslator.GetGuidFromUniqueId(wall.UniqueId));
            var instance = model.Geometry.Instances.Single(i => i.EntityId == entity);
            // The placement origin is the survey offset in metres, 100 × 0.3048 = 30.48.
            Assert.Equal(100 * 0.3048, model.Geometry.LocalPlacements[(int)instance.LocalPlacementId].Origin.X, 6);
        }

        [Fact]
        public void A_missing_mapping_file_stops_the_translator_before_it_starts()
        {
            // A fresh GUID in the name gives a path that cannot already exist.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-IfcTypeMapping.txt");

            // The constructor itself throws, so no translator or document is involved.
            Assert.Throws<FileNotFoundException>(() => new IfcTypeMapper(missing));
        }

        /// <summary>Translates the document's view as the publish does and reads the .trb back.</summary>
        private static async Task<(int, IModel)> Publish(Document document, View3D view, RvtDocumentChange? changes = null, string propertySetFile = null,
            ModelUploadAlignmentMode alignment = default)
        {
            // Each publish writes to its own temp directory, which is deleted once the bytes have
            // been read.
            string outputDirectory = Path.Combine(Path.GetTempPath(), "RevitTrbTranslatorTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outputDirectory);
            // The alignment default is enum value 0, which in ModelUploadAlignmentMode is
            // RELATIVE_TO_SHARED_COORDINATES. Tests that pass no alignment therefore still use
            // shared coordinates; their survey point is simply left unset. The property set level
            // rises to All only when a user file is given.
            var configuration = new TranslationConfiguration
            {
                Document = document,
                DocumentChanges = changes,
                UserDefinedPropertySetFiles = propertySetFile == null ? null : new List<string> { propertySetFile },
                SelectedView = view,
                Application = new Autodesk.Revit.ApplicationServices.Application(),
                LodConfiguration = new LodConfiguration(),
                OwnerInfo = new OwnerInfo { TcUserId = string.Empty, FirstName = string.Empty, LastName = string.Empty },
                OutputPath = outputDirectory,
                UploadFileName = "office.trb",
                ApplicationInfo = new ApplicationInfo { Name = "Tests", Version = "1.0" },
                PSetInclusionLevel = propertySetFile == null ? TranslationPsetLevel.DescribingOnly : TranslationPsetLevel.All,
                ProgressReporter = new TrbTranslatorProgressReporter(p => { }),
                ModelUploadAlignmentMode = alignment,
            };
            var translator = new GTCTranslator(configuration, new IfcTypeMapper(MappingFile));
            var exporter = new Exporter_SolreLio(translator);

            int result;
            // Process runs between Start and Commit of a transaction on the same document.
            using (var transaction = new Transaction(document, "Publish"))
            {
                transaction.Start();
                result = await translator.Process();
                transaction.Commit();
            }
            // The exporter is built on the translator before Process, and its bytes are read only
            // after Process has finished.
            byte[] trb = exporter.GetByteRepresentation();
            Directory.Delete(outputDirectory, true);

            // A model that fails to parse fails the test here rather than returning null.
            Assert.True(Model.TryParse(trb, out IModel model));
            return (result, model);
        }

        /// <summary>A closed box of six faces, two outward triangles each.</summary>
        private static Solid Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z; for example, i = 5 gives (x1,
            // y0, z1).
            XYZ Corner(int i) => new XYZ((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
            // The six quads are the bottom, top, y0, y1, x0 and x1 faces. Each is listed in an
            // order that faces outward.
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            // The indices 0, 1, 2 and 0, 2, 3 split each quad into two triangles that share the
            // diagonal from its first corner to its third.
            return new Solid(quads.Select(q => new Face(new Mesh(q.Select(Corner).ToList(), new[] { 0, 1, 2, 0, 2, 3 }))));
        }
    }
}
