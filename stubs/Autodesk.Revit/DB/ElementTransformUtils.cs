// Stand-in for the Revit host API (Autodesk.Revit.DB), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        /// <summary>Moves the element's stored geometry and its location.</summary>
        public static void MoveElement(Document document, ElementId elementId, XYZ translation) =>
            TransformElement(document, elementId, Transform.CreateTranslation(translation), l => l.Move(translation));

        public static void MoveElements(Document document, ICollection<ElementId> elementIds, XYZ translation)
        {
            foreach (ElementId id in elementIds)
                MoveElement(document, id, translation);
        }

        /// <summary>Rotates the element's stored geometry and its location about the axis line.</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle) =>
            TransformElement(document, elementId, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin), l => l.Rotate(axis, angle));

        public static void RotateElements(Document document, ICollection<ElementId> elementIds, Line axis, double angle)
        {
            foreach (ElementId id in elementIds)
                RotateElement(document, id, axis, angle);
        }

        private static void TransformElement(Document document, ElementId elementId, Transform transform, Action<Location> moveLocation)
        {
            Element element = document.GetElement(elementId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            List<GeometryObject> old = element.StoredGeometry;
            document.Changed(() => element.StoredGeometry = old);
            element.StoredGeometry = old?.Select(o => o.Transformed(transform)).ToList();
            if (element.Location != null)
                moveLocation(element.Location);
        }
    }
}
