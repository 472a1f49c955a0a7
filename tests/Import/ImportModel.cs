/*
 * Fixtures for whole-model imports. HouseModel.Write builds a small two-storey house with the
 * SolreLio builder and serialises it to bytes, and Selection marks the roof and crate for special
 * handling. RevitProject creates a Revit document with levels, host types and views, and TempFiles
 * writes the bytes to a .trb. ImportRunner then runs the import services on that project, with a
 * TestProgress in place of the dialog. It resolves the outcome through ImportOutcomeResolver from
 * the final status and the diagnostics gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Brimeto.Technology.SolreLio;
using Brimeto.Technology.SolreLio.Builder;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit;
using Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Settings;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;
using Brimeto.Valnotec.SolreLioToRevit.Domain.UseCase;
using Brimeto.Valnotec.SolreLioToRevit.Infrastructure.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Tekla.Common.Geometry;
using FacetedBRep = Tekla.Common.Geometry.Shapes.FacetedBRep;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Brimeto.Tests.Import
{
    /// <summary>
    /// A two-storey house written with the SolreLio builder (lengths in metres): a ground floor wall
    /// with a door and a window in it, a slab with an opening, a box imported as a direct shape, an
    /// upper wall and a 30 degree gable roof over it. Entity ids are the order they are added in.
    /// </summary>
    internal static class HouseModel
    {
        /// <summary>
        /// These ids are indexes into the entities list Write fills, so they must follow the order
        /// of the Add calls; reordering either breaks the hierarchy and Selection.
        /// </summary>
        public const int Building = 0, Ground = 1, First = 2, GroundWall = 3, Door = 4, Window = 5, Slab = 6, Box = 7, UpperWall = 8, Roof = 9;

        public static byte[] Write()
        {
            var builder = new SolreLioModelBuilder();
            var geometry = builder.GeometryBuilder;
            var layer = geometry.LayerBuilder.Add("Layer 0");
            // One opaque plaster-coloured surface material and one layer are shared by every shape
            // in the model.
            var material = geometry.SurfaceMaterialBuilder.Add(new SurfaceMaterial(System.Drawing.Color.FromArgb(255, 200, 190, 180), uint.MaxValue, Sidedness.SINGLE_SIDED, LineStyle.Solid, 0, 0.5f, "Plaster"));
            var owner = builder.ProductInformationBuilder.AddOwner(new Owner("", "", "", "", "", "", "", "Architects", "", "1", "Modeller", "m"));
            var history = builder.ProductInformationBuilder.AddHistory(new History(OwnerHistoryState.OH_STATE_READWRITE, OwnerHistoryChangeAction.OH_CHANGE_ADDED, new DateTime(2024, 1, 1), new DateTime(2024, 1, 2)));
            var entities = new List<EntityHandle>();

            // Each entity gets a fresh GUID, a transform lifting it to z and a product binding
            // carrying its name; it is appended to entities, so its index is its id.
            EntityHandle Add(string ifcClass, string name, double z)
            {
                var entity = builder.EntityBuilder.Add(new EntityInformation(new GuidIdentifier(Guid.NewGuid()), ifcClass,
                    new AffineTransform3(UnitVector3.UnitX, UnitVector3.UnitY, UnitVector3.UnitZ, new Vector3(0, 0, z))));
                builder.ProductInformationBuilder.AddBinding(entity, builder.ProductInformationBuilder.AddProduct(owner, history, name, "", ""));
                entities.Add(entity);
                return entity;
            }

            // Each shape sits under its entity with an identity instance transform; every shape
            // entity below is placed at z 0, so shape coordinates are model coordinates.
            void Shape(EntityHandle entity, FacetedBRep brep) =>
                geometry.GeometryInstanceBuilder.Add(entity, AffineTransform3.Identity, geometry.GeometryDefinitionBuilder.Add(brep), material, layer);

            Add("IFCBUILDING", "House", 0);
            Add("IFCBUILDINGSTOREY", "Ground floor", 0);
            // The first floor is placed at z 3 and also carries an Elevation length measure of
            // 3000 in its IfcBuildingStorey set.
            var first = Add("IFCBUILDINGSTOREY", "First floor", 3);
            var storey = builder.PropertiesBuilder.CreatePropertySetBuilder("IfcBuildingStorey");
            storey.AddLengthMeasure("Elevation", 3000);
            builder.PropertiesBuilder.Bind(storey.Build(), new[] { first });

            // The ground wall runs 6 m along X, 0.2 m thick, 3 m high; the door is cut from the
            // floor up to 2.1 m at x 1..2, the window is a hole at x 3.5..4.5, z 1..2.2.
            Shape(Add("IFCWALL", "Ground wall", 0), WallWithOpenings(6, 0.2, 3, (1, 2, 2.1), (3.5, 4.5, 1, 2.2)));
            // The door block fills the wall's notch at x 1..2 up to 2.1, set inside the 0.2 wall
            // thickness from y 0.05 to 0.15.
            Shape(Add("IFCDOOR", "Front door", 0), Block(1, 0.05, 0, 2, 0.15, 2.1));
            Shape(Add("IFCWINDOW", "Kitchen window", 0), Block(3.5, 0.05, 1, 4.5, 0.15, 2.2));
            Shape(Add("IFCSLAB", "Ground slab", 0), SlabWithHole(6, 4, 0.2, (2, 1, 3, 2)));
            Shape(Add("IFCBUILDINGELEMENTPROXY", "Crate", 0), Block(1, 2, 0, 1.5, 2.5, 0.5));
            // The upper wall spans y 3.8..4 from z 3 to 6, so the roof's eaves at 6 sit on its
            // top.
            Shape(Add("IFCWALL", "Upper wall", 0), Block(0, 3.8, 3, 6, 4, 6));
            // Span 6, depth 4, eaves at 6, 30 degree pitch and 0.2 thick.
            Shape(Add("IFCROOF", "Gable roof", 0), Gable(6, 4, 6, 30, 0.2));

            // Both storeys hang under the building; the ground storey holds the wall, door,
            // window, slab and crate, and the first storey the upper wall and roof.
            var house = entities[Building];
            builder.EntityBuilder.AddHierarchyNode(house, entities[Ground], HierarchyType.Spatial);
            builder.EntityBuilder.AddHierarchyNode(house, first, HierarchyType.Spatial);
            foreach (int id in new[] { GroundWall, Door, Window, Slab, Box })
                builder.EntityBuilder.AddHierarchyNode(entities[Ground], entities[id], HierarchyType.Spatial);
            foreach (int id in new[] { UpperWall, Roof })
                builder.EntityBuilder.AddHierarchyNode(first, entities[id], HierarchyType.Spatial);

            return new ModelSerializer(builder).Serialize();
        }

        /// <summary>The roof as a native roof and the crate as a direct shape; everything else as the file says.</summary>
        public static ImportSelectionResult Selection() => new(
            new[]
            {
                new ImportObjectSelection(Roof, ImportSelectionResult.RoofsCategoryId, ImportShapeType.Native),
                new ImportObjectSelection(Box, ImportSelectionResult.GenericModelsCategoryId, ImportShapeType.Mesh),
            },
            new[] { Roof, Box });

        /// <summary>
        /// A missing hole map becomes an empty one, so callers without holes may leave it out.
        /// </summary>
        private static FacetedBRep Brep(List<Vector3> points, List<int[]> faces, Dictionary<int, int[][]> holes = null) =>
            new(points.ToArray(), faces.ToArray(), holes ?? new Dictionary<int, int[][]>());

        /// <summary>An axis-aligned box, faces wound outward.</summary>
        public static FacetedBRep Block(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // Indexes 0 to 3 are the bottom ring at z0, counter-clockwise seen from above, and 4
            // to 7 the same ring at z1.
            var p = new List<Vector3>
            {
                new(x0, y0, z0), new(x1, y0, z0), new(x1, y1, z0), new(x0, y1, z0),
                new(x0, y0, z1), new(x1, y0, z1), new(x1, y1, z1), new(x0, y1, z1),
            };
            // The bottom is listed 0,3,2,1 so its normal points down, the top 4,5,6,7 points up,
            // and each side is ordered so its normal faces out.
            return Brep(p, new List<int[]>
            {
                new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                new[] { 3, 7, 6, 2 }, new[] { 0, 4, 7, 3 }, new[] { 1, 2, 6, 5 },
            });
        }

        /// <summary>A wall along X from the origin: the door notches its bottom, the window is a hole through it.</summary>
        private static FacetedBRep WallWithOpenings(double l, double t, double h, (double A, double B, double D) door, (double A, double B, double Z0, double Z1) window)
        {
            // For the door, a and b are its x limits and d its height; for the window, wa and wb
            // are x limits and w0 and w1 z limits.
            var (a, b, d) = door;
            var (wa, wb, w0, w1) = window;
            var p = new List<Vector3>();
            // P appends a vertex and returns its index; Loop adds new vertices on every call, so
            // corners shared by faces are stored once per face.
            int P(double x, double y, double z) { p.Add(new Vector3(x, y, z)); return p.Count - 1; }
            int[] Loop(params (double X, double Y, double Z)[] corners) => corners.Select(c => P(c.X, c.Y, c.Z)).ToArray();
            // In order: top, the bottom strips either side of the door, the front at y 0 with the
            // door notch in its outline, the back at y t, two ends, jambs and head, then the
            // reveals; front and back are faces 3 and 4, which the hole map relies on.
            var faces = new List<int[]>
            {
                Loop((0, 0, h), (l, 0, h), (l, t, h), (0, t, h)),
                Loop((0, 0, 0), (0, t, 0), (a, t, 0), (a, 0, 0)),
                Loop((b, 0, 0), (b, t, 0), (l, t, 0), (l, 0, 0)),
                Loop((0, 0, 0), (a, 0, 0), (a, 0, d), (b, 0, d), (b, 0, 0), (l, 0, 0), (l, 0, h), (0, 0, h)),
                Loop((0, t, 0), (0, t, h), (l, t, h), (l, t, 0), (b, t, 0), (b, t, d), (a, t, d), (a, t, 0)),
                Loop((0, 0, 0), (0, 0, h), (0, t, h), (0, t, 0)),
                Loop((l, 0, 0), (l, t, 0), (l, t, h), (l, 0, h)),
                Loop((a, 0, 0), (a, t, 0), (a, t, d), (a, 0, d)),
                Loop((b, 0, 0), (b, 0, d), (b, t, d), (b, t, 0)),
                Loop((a, 0, d), (a, t, d), (b, t, d), (b, 0, d)),
                // The window's reveals.
                Loop((wa, 0, w0), (wb, 0, w0), (wb, t, w0), (wa, t, w0)),
                Loop((wa, 0, w1), (wa, t, w1), (wb, t, w1), (wb, 0, w1)),
                Loop((wa, 0, w0), (wa, t, w0), (wa, t, w1), (wa, 0, w1)),
                Loop((wb, 0, w0), (wb, 0, w1), (wb, t, w1), (wb, t, w0)),
            };
            // The window outline is a hole in the front (3) and back (4) faces, ordered opposite
            // to each face's outline, while the door is cut as part of their outline instead.
            var holes = new Dictionary<int, int[][]>
            {
                [3] = new[] { Loop((wa, 0, w0), (wa, 0, w1), (wb, 0, w1), (wb, 0, w0)) },
                [4] = new[] { Loop((wa, t, w0), (wb, t, w0), (wb, t, w1), (wa, t, w1)) },
            };
            return Brep(p, faces, holes);
        }

        /// <summary>A slab on the ground (its top at z 0) with a rectangular opening.</summary>
        private static FacetedBRep SlabWithHole(double x, double y, double t, (double X0, double Y0, double X1, double Y1) hole)
        {
            var p = new List<Vector3>();
            // Same approach as the wall's Loop: every corner adds a new vertex and its index is
            // returned.
            int[] Loop(params (double X, double Y, double Z)[] corners) => corners.Select(c => { p.Add(new Vector3(c.X, c.Y, c.Z)); return p.Count - 1; }).ToArray();
            var (hx0, hy0, hx1, hy1) = hole;
            // b is the underside at -t, so the top face lies at z 0; with the house values the
            // slab runs from 0 down to -0.2.
            double b = -t;
            // Faces 0 and 1 are top and bottom and take the opening through the hole map below;
            // faces 6 to 9 line its four sides, x 2..3 by y 1..2 in the house.
            var faces = new List<int[]>
            {
                Loop((0, 0, 0), (x, 0, 0), (x, y, 0), (0, y, 0)),
                Loop((0, 0, b), (0, y, b), (x, y, b), (x, 0, b)),
                Loop((0, 0, b), (x, 0, b), (x, 0, 0), (0, 0, 0)),
                Loop((0, y, b), (0, y, 0), (x, y, 0), (x, y, b)),
                Loop((0, 0, b), (0, 0, 0), (0, y, 0), (0, y, b)),
                Loop((x, 0, b), (x, y, b), (x, y, 0), (x, 0, 0)),
                Loop((hx0, hy0, b), (hx0, hy0, 0), (hx1, hy0, 0), (hx1, hy0, b)),
                Loop((hx1, hy0, b), (hx1, hy0, 0), (hx1, hy1, 0), (hx1, hy1, b)),
                Loop((hx1, hy1, b), (hx1, hy1, 0), (hx0, hy1, 0), (hx0, hy1, b)),
                Loop((hx0, hy1, b), (hx0, hy1, 0), (hx0, hy0, 0), (hx0, hy0, b)),
            };
            var holes = new Dictionary<int, int[][]>
            {
                [0] = new[] { Loop((hx0, hy0, 0), (hx0, hy1, 0), (hx1, hy1, 0), (hx1, hy0, 0)) },
                [1] = new[] { Loop((hx0, hy0, b), (hx1, hy0, b), (hx1, hy1, b), (hx0, hy1, b)) },
            };
            return Brep(p, faces, holes);
        }

        /// <summary>A gable over x 0..span, y 0..depth, eaves at <paramref name="eave"/>, of even thickness square to its slopes.</summary>
        private static FacetedBRep Gable(double span, double depth, double eave, double pitchDegrees, double thickness)
        {
            // s is the half span; zr is the ridge height; dz is the vertical drop that gives a
            // thickness measured square to the slope.
            double s = span / 2, w = depth, z0 = eave, pitch = pitchDegrees * Math.PI / 180;
            // With the house values, s 3 and tan 30 degrees of about 0.577 give zr of about 7.732,
            // and 0.2 divided by cos 30 degrees gives dz of about 0.231.
            double zr = z0 + s * Math.Tan(pitch), dz = thickness / Math.Cos(pitch);
            var p = new List<Vector3>();
            int[] Loop(params (double X, double Y, double Z)[] corners) => corners.Select(c => { p.Add(new Vector3(c.X, c.Y, c.Z)); return p.Count - 1; }).ToArray();
            // Faces: the two upper slopes meeting at the ridge, the two undersides dz lower, the
            // two eave ends, then the two six-sided gable ends at y 0 and y depth.
            return Brep(p, new List<int[]>
            {
                Loop((0, 0, z0), (s, 0, zr), (s, w, zr), (0, w, z0)),
                Loop((s, 0, zr), (2 * s, 0, z0), (2 * s, w, z0), (s, w, zr)),
                Loop((0, 0, z0 - dz), (0, w, z0 - dz), (s, w, zr - dz), (s, 0, zr - dz)),
                Loop((s, 0, zr - dz), (s, w, zr - dz), (2 * s, w, z0 - dz), (2 * s, 0, z0 - dz)),
                Loop((0, 0, z0 - dz), (0, 0, z0), (0, w, z0), (0, w, z0 - dz)),
                Loop((2 * s, 0, z0 - dz), (2 * s, w, z0 - dz), (2 * s, w, z0), (2 * s, 0, z0)),
                Loop((0, 0, z0 - dz), (s, 0, zr - dz), (2 * s, 0, z0 - dz), (2 * s, 0, z0), (s, 0, zr), (0, 0, z0)),
                Loop((0, w, z0 - dz), (0, w, z0), (s, w, zr), (2 * s, w, z0), (2 * s, w, z0 - dz), (s, w, zr - dz)),
            });
        }
    }

    /// <summary>
    /// A Revit project as the host would open it for an import: two storey levels, the basic
    /// wall, floor and roof types, a curtain wall type, a plan and a 3D view.
    /// </summary>
    internal sealed class RevitProject
    {
        public RevitProject()
        {
            var application = new RevitApplication();
            Document = new Document("House", application);
            Level0 = AddLevel("Level 0", 0);
            Level1 = AddLevel("Level 1", 10);
            // Thicknesses are passed in feet, so 200 mm becomes 200 / 304.8, about 0.656.
            AddType(new WallType { Name = "Generic - 200mm", Kind = WallKind.Basic }, 200 / 304.8);
            AddType(new WallType { Name = "Curtain Wall", Kind = WallKind.Curtain }, 0.1);
            AddType(new FloorType { Name = "Generic 150mm" }, 150 / 304.8);
            AddType(new RoofType { Name = "Generic - 400mm" }, 400 / 304.8);
            var plan = Document.Add(new ViewPlan { Name = "Level 0" });
            Document.Add(new View3D { Name = "{3D}" });
            // The plan view is made the active view of the active UI document.
            Ui = new UIApplication(application) { ActiveUIDocument = new UIDocument(Document) { ActiveView = plan } };
        }

        public Document Document { get; }

        public Level Level0 { get; }

        public Level Level1 { get; }

        public UIApplication Ui { get; }

        /// <summary>
        /// Collects every element of type T in the document into a new list.
        /// </summary>
        public List<T> All<T>() where T : Element => new FilteredElementCollector(Document).OfClass(typeof(T)).Cast<T>().ToList();

        private Level AddLevel(string name, double elevation)
        {
            // Each level goes in the Levels category and is marked as a building storey by setting
            // LEVEL_IS_BUILDING_STORY to 1.
            var level = Document.Add(new Level { Name = name, Elevation = elevation, Category = Document.Settings.Categories[BuiltInCategory.OST_Levels] });
            level.AddParameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY, StorageType.Integer, 1);
            return level;
        }

        private void AddType(HostObjAttributes type, double thickness)
        {
            // Each type gets a single structural layer of the given thickness with no material
            // assigned.
            type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
            {
                new CompoundStructureLayer(thickness, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId),
            }));
            Document.Add(type);
        }
    }

    /// <summary>The progress dialog's part a run needs, without a window; the user cancels once it has shown <c>cancelAt</c> steps.</summary>
    internal sealed class TestProgress : IProgressReporter
    {
        /// <summary>
        /// The number of progress steps after which IsCancelled turns true; the default of
        /// int.MaxValue is not reached by ordinary counts.
        /// </summary>
        private readonly int cancelAt;

        public TestProgress(int cancelAt = int.MaxValue) { this.cancelAt = cancelAt; }

        public int Progress { get; private set; }

        /// <summary>
        /// Count mirrors Progress.
        /// </summary>
        public int Count => Progress;

        public int Total { get; set; }

        /// <summary>
        /// Cancellation is derived from Progress, so it holds while Progress is at least cancelAt
        /// and lifts again if SetProgress lowers it.
        /// </summary>
        public bool IsCancelled => Progress >= cancelAt;

        public List<string> Messages { get; } = new();

        public void IncrementProgress(int incrementer = 1) => Progress += incrementer;

        public void SetProgress(int value) => Progress = value;

        /// <summary>
        /// Messages are kept in order for tests to inspect, and forceUpdate is ignored.
        /// </summary>
        public void SetProgressMessage(string message, bool forceUpdate = false) => Messages.Add(message);

        public void SetTitleText(string title) { }

        /// <summary>
        /// The operation runs synchronously on the calling thread with this object as its reporter,
        /// and its status is returned unchanged.
        /// </summary>
        public Status ShowWithOperation(Func<IProgressReporter, Status> operation) => operation(this);

        public void SetTotal(int total) => Total = total;

        public void Close() { }
    }

    internal static class TempFiles
    {
        public static string Write(byte[] bytes, string extension = ".trb")
        {
            // A GUID in the name keeps temp files apart; the caller is responsible for deleting
            // the file.
            string path = Path.Combine(Path.GetTempPath(), $"import-test-{Guid.NewGuid():N}{extension}");
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }

    /// <summary>What TrbImporter.ExecuteImport does between the file and the outcome, the dialogs left out.</summary>
    internal static class ImportRunner
    {
        /// <summary>
        /// Processed and Incomplete come from the use case, and Error is the exception caught
        /// inside the operation, if one was thrown.
        /// </summary>
        public sealed record Run(Status Status, int Processed, bool Incomplete, Exception Error, ImportOutcome Outcome, string ErrorType, TestProgress Progress, ImportDiagnostics Diagnostics);

        public static Run Import(RevitProject project, string trbPath, TestProgress progress, ImportSelectionResult selection = null)
        {
            // Settings point at a fresh temp path so each run loads from a new file rather than
            // one another run wrote.
            RevitImportSettings.SettingsPath = Path.Combine(Path.GetTempPath(), $"import-settings-{Guid.NewGuid():N}.json");
            var settings = RevitImportSettings.Load(project.Document);
            // ByElevation is set after loading, and TryResolve must succeed or the test fails with
            // its error text.
            settings.LevelAssignmentMode = LevelAssignmentMode.ByElevation;
            Assert.True(settings.TryResolve(out string settingsError), settingsError);
            var diagnostics = new ImportDiagnostics();
            // Diagnostics is published as the static Current for the run to report into and
            // cleared in finally so later tests do not see it.
            ImportDiagnostics.Current = diagnostics;
            Status status = Status.Succeeded;
            int processed = 0;
            bool incomplete = false;
            Exception error = null;
            try
            {
                // Registering the TestProgress as IProgressReporter puts it in the container; the
                // provider is disposed when this block ends.
                using var provider = ServiceContainer.BuildServiceProvider(trbPath, project.Ui, settings,
                    services => services.AddSingleton<IProgressReporter>(progress), cancellationToken: null, importSelection: selection);
                var dialog = provider.GetRequiredService<IProgressReporter>();
                status = dialog.ShowWithOperation(reporter =>
                {
                    try
                    {
                        var source = provider.GetRequiredService<ISourceRepository>();
                        source.Init(reporter);
                        // Storey levels are adjusted only when Init was not cancelled.
                        if (!reporter.IsCancelled)
                            StoreyLevelAdjuster.Apply(project.Document, settings, source.Elements);
                        reporter.SetTotal(source.GetTotalProgressCount());
                        var process = provider.GetRequiredService<IProcessAllEntitiesUseCase>();
                        // A cancel during Init becomes Status.Cancelled; Run still receives that
                        // status by ref and may change it.
                        if (reporter.IsCancelled)
                            status = Status.Cancelled;
                        process.Run(new ImportErrorReporter(null, ImportSource.Local, null, "test"), ref status);
                        processed = process.ProcessedElementCount;
                        incomplete = process.RunIncomplete;
                    }
                    catch (Exception ex)
                    {
                        // Any exception inside the operation is kept for the result and turns the
                        // status into ErrorOccurred instead of escaping the dialog call.
                        error = ex;
                        status = Status.ErrorOccurred;
                    }
                    return status;
                });
            }
            finally
            {
                ImportDiagnostics.Current = null;
            }

            // Whether anything reached Revit is derived from the clean object count and the
            // incomplete object count the diagnostics gathered.
            var anyInRevit = ImportOutcomeResolver.AnyObjectInRevit(diagnostics.CleanObjectsInRevit, diagnostics.IncompleteObjectCount);
            var (outcome, errorType) = ImportOutcomeResolver.Resolve(status, anyInRevit, incomplete, error);
            return new Run(status, processed, incomplete, error, outcome, errorType, progress, diagnostics);
        }
    }
}
