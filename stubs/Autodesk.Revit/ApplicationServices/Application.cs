// Stand-in for the Revit host API (Autodesk.Revit.ApplicationServices / .Creation), written from this project's callers; not the API itself.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Stand-in: the host makes the one application; here a test does.</summary>
        public Application() { }

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>The shortest curve the host draws, in feet (about 0.8 mm).</summary>
        public double ShortCurveTolerance => 0.00256026455729167;

        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The assets the application ships: the "Generic" appearance asset.</summary>
        public IList<Asset> GetAssets(AssetType assetType) =>
            assetType == AssetType.Appearance ? new List<Asset> { Asset.Generic() } : new List<Asset>();

        /// <summary>The shared parameter file named by <see cref="SharedParametersFilename"/>; null when there is no such file.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? DefinitionFile.For(Path.GetFullPath(SharedParametersFilename)) : null;

        /// <summary>A new family document from a template file (see <see cref="FamilyTemplate"/>).</summary>
        public Document NewFamilyDocument(string templateFileName) => FamilyTemplate.Open(this, templateFileName, "Family1");

        /// <summary>Opens a file as a document; here only family template files can be opened.</summary>
        public Document OpenDocumentFile(string fileName) => FamilyTemplate.Open(this, fileName, Path.GetFileNameWithoutExtension(fileName));
    }

    /// <summary>
    /// Reads the stand-in's family template files: text lines, "#" starting a comment.
    /// "category OST_X" sets the family category, "type NAME" adds a family type (the current one),
    /// "parameter NAME" adds a length parameter of the type, and "host wall" puts in what a
    /// wall-hosted template holds: a level, a basic wall type, the host wall, the two centre
    /// reference planes that define the origin and an "Exterior" elevation view.
    /// </summary>
    internal static class FamilyTemplate
    {
        internal static Document Open(Application application, string path, string familyName)
        {
            if (!File.Exists(path))
                throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The file '{path}' does not exist.");
            var document = new Document(Path.GetFileNameWithoutExtension(path), application) { PathName = path };
            document.OwnerFamily = document.Add(new Family { Name = familyName });
            document.OpenTransaction = Transaction.Loading;
            try
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Split('#')[0].Trim();
                    if (line.Length == 0)
                        continue;
                    int space = line.IndexOf(' ');
                    string keyword = space < 0 ? line : line[..space], value = space < 0 ? "" : line[(space + 1)..].Trim();
                    switch (keyword)
                    {
                        case "category":
                            document.OwnerFamily.FamilyCategory = document.Settings.Categories[Enum.Parse<BuiltInCategory>(value)];
                            break;
                        case "type":
                            document.FamilyManager.NewType(value);
                            break;
                        case "parameter":
                            document.FamilyManager.Add(new FamilyParameter(new InternalDefinition(value, BuiltInParameter.INVALID, SpecTypeId.Length, null), StorageType.Double, false, BuiltInParameter.INVALID));
                            break;
                        case "host" when value == "wall":
                            AddHostWall(document);
                            break;
                        default:
                            throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The template '{path}' has an unknown line '{line}'.");
                    }
                }
                document.ClearJournal();
            }
            finally
            {
                document.OpenTransaction = null;
            }
            return document;
        }

        private static void AddHostWall(Document document)
        {
            Level level = Level.Create(document, 0);
            level.Name = "Ref. Level";
            var wallType = document.AddCreated(new WallType { Name = "Host Wall", Kind = WallKind.Basic });
            wallType.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
            {
                new CompoundStructureLayer(0.5, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId),
            }));
            Wall.Create(document, Line.CreateBound(new XYZ(-4, 0, 0), new XYZ(4, 0, 0)), wallType.Id, level.Id, 8, 0, false, false);
            foreach (var (name, end, normal) in new[] { ("Center (Left/Right)", new XYZ(0, 4, 0), XYZ.BasisZ), ("Center (Front/Back)", new XYZ(4, 0, 0), XYZ.BasisZ) })
            {
                ReferencePlane plane = document.FamilyCreate.NewReferencePlane(XYZ.Zero, end, normal, null);
                plane.Name = name;
                plane.get_Parameter(BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN).Set(1);
            }
            document.AddCreated(new View { Name = "Exterior" });
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        internal Application() { }

        public Autodesk.Revit.DB.Options NewGeometryOptions() => new Autodesk.Revit.DB.Options();

        public Autodesk.Revit.DB.CategorySet NewCategorySet() => new Autodesk.Revit.DB.CategorySet();

        public Autodesk.Revit.DB.InstanceBinding NewInstanceBinding(Autodesk.Revit.DB.CategorySet categorySet) => new Autodesk.Revit.DB.InstanceBinding(categorySet);
    }
}
