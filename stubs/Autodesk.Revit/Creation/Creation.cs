// Stand-in for the Revit host API (Autodesk.Revit.Creation), written from this project's callers; not the API itself.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>What a project and a family document can both create.</summary>
    public class ItemFactoryBase
    {
        internal ItemFactoryBase(Autodesk.Revit.DB.Document document) { Document = document; }

        internal Autodesk.Revit.DB.Document Document { get; }

        /// <summary>A free instance of the symbol at <paramref name="location"/>, oriented as the sketch plane.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, SketchPlane sketchPlane, StructuralType structuralType)
        {
            Plane plane = sketchPlane.GetPlane();
            return Document.AddCreated(FamilyInstance.Make(symbol, location, plane.XVec, plane.YVec, null, structuralType));
        }

        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane)
        {
            var modelCurve = new ModelCurve(curve, sketchPlane) { Category = Document.Settings.Categories[BuiltInCategory.OST_Lines] };
            return Document.AddCreated(modelCurve);
        }
    }

    /// <summary>The creators of a project document.</summary>
    public class Document : ItemFactoryBase
    {
        internal Document(Autodesk.Revit.DB.Document document) : base(document) { }

        /// <summary>An instance hosted by <paramref name="host"/>, running along the wall and facing its left side.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            XYZ along = XYZ.BasisX;
            if (host.Location is LocationCurve { Curve: Curve curve })
            {
                XYZ run = curve.GetEndPoint(1) - curve.GetEndPoint(0);
                along = new XYZ(run.X, run.Y, 0).Normalize();
            }
            var instance = FamilyInstance.Make(symbol, location, along, XYZ.BasisZ.CrossProduct(along), host, structuralType);
            if (level != null)
                instance.LevelId = level.Id;
            return Document.AddCreated(instance);
        }

        /// <summary>A rectangular cut through the wall between two opposite corners.</summary>
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) =>
            Document.AddCreated(new Opening(wall, new List<XYZ> { pntStart, pntEnd }));

        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            if (elementIds.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A group needs members.");
            GroupType type = Document.AddCreated(new GroupType { Name = "Group " + (Document.Elements.OfType<GroupType>().Count() + 1) });
            return Document.AddCreated(new Group(elementIds) { TypeId = type.Id, Name = type.Name });
        }

        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            if (footPrint.Size < 3)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The footprint is not a closed loop.");
            footPrintToModelCurvesMapping = new ModelCurveArray();
            foreach (Curve curve in footPrint)
                footPrintToModelCurvesMapping.Append(new ModelCurve(curve, null));
            var roof = new FootPrintRoof(footPrintToModelCurvesMapping) { TypeId = roofType.Id, LevelId = level.Id, Name = roofType.Name };
            roof.Outline = footPrint.ToList();
            return Document.AddCreated(Roofs.Complete(roof, Document));
        }

        public ExtrusionRoof NewExtrusionRoof(CurveArray profile, ReferencePlane refPlane, Level level, RoofType roofType, double extrusionStart, double extrusionEnd)
        {
            if (profile.Size < 1)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
            var roof = new ExtrusionRoof { TypeId = roofType.Id, LevelId = level.Id, Name = roofType.Name };
            Transform along = Transform.CreateTranslation(refPlane.Normal * (extrusionEnd - extrusionStart));
            roof.Outline = profile.Concat(profile.Select(c => (Curve)c.Transformed(along))).ToList();
            return Document.AddCreated(Roofs.Complete(roof, Document));
        }

        public ReferencePlane NewReferencePlane2(XYZ bubbleEnd, XYZ freeEnd, XYZ thirdPnt, View pView) =>
            Document.AddCreated(new ReferencePlane(bubbleEnd, freeEnd, thirdPnt - bubbleEnd));
    }

    /// <summary>The creators of a family document.</summary>
    public class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(Autodesk.Revit.DB.Document document) : base(document) { }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) =>
            Document.AddCreated(new ReferencePlane(bubbleEnd, freeEnd, cutVec));

        /// <summary>A cut through the host wall along the closed profile.</summary>
        public Opening NewOpening(Element hostElement, CurveArray profile) =>
            Document.AddCreated(new Opening(hostElement, profile.Select(c => c.GetEndPoint(0)).ToList()));
    }

    internal static class Roofs
    {
        internal static T Complete<T>(T roof, Autodesk.Revit.DB.Document document) where T : RoofBase
        {
            roof.Category = document.Settings.Categories[BuiltInCategory.OST_Roofs];
            roof.AddParameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0, SpecTypeId.Length);
            roof.AddCommonParameters();
            return roof;
        }
    }
}
