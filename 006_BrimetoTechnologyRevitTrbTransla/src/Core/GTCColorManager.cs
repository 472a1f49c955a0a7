using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Brimeto.Technology.RevitTrbTranslator.Core
{
    internal static class GTCColorManager
    {
        /// <summary>
        /// Writes RGBA through the ref arguments and returns 1 for a recognized type, or -1 for the
        /// grey default. Here a appears to be transparency rather than opacity: spaces, windows and
        /// curtain walls get higher values.
        /// </summary>
        public static int GetColor(string ifctype, ref float r, ref float g, ref float b, ref float a)
        {
            int success = 1;
            switch (ifctype)
            {
                case "IfcRoof":
                    r = 0.55f;
                    g = 0.25f;
                    b = 0.2f;
                    a = 0.0f;
                    break;
                case "IfcSite":
                    r = 0.45f;
                    g = 0.55f;
                    b = 0.4f;
                    a = 0.0f;
                    break;
                case "IfcProxy":
                    r = 0.55f;
                    g = 0.55f;
                    b = 0.55f;
                    a = 0.0f;
                    break;
                // This case returns directly instead of breaking; the result is the same 1 either
                // way.
                case "IfcFlowElement":
                    r = 0.5f;
                    g = 0.55f;
                    b = 0.6f;
                    a = 0.0f;
                    return 1;
                case "IfcBeam":
                    r = 0.5f;
                    g = 0.5f;
                    b = 0.5f;
                    a = 0.0f;
                    break;
                case "IfcColumn":
                    r = 0.75f;
                    g = 0.75f;
                    b = 0.75f;
                    a = 0.0f;
                    break;
                case "IfcMember":
                    r = 0.5f;
                    g = 0.5f;
                    b = 0.5f;
                    a = 0.0f;
                    break;
                case "IfcSpace":
                    r = 0.57f;
                    g = 1.0f;
                    b = 0.57f;
                    a = 0.75f;
                    break;
                case "IfcSlab":
                    r = 0.9f;
                    g = 0.9f;
                    b = 0.9f;
                    a = 0.0f;
                    break;
                case "IfcCurtainWall":
                    r = 0.0f;
                    g = 1.0f;
                    b = 1.0f;
                    a = 0.5f;
                    break;
                case "IfcWall":
                    r = 0.9f;
                    g = 0.9f;
                    b = 0.9f;
                    a = 0.0f;
                    break;
                case "IfcDoor":
                    r = 0.65f;
                    g = 0.45f;
                    b = 0.3f;
                    a = 0.0f;
                    break;
                case "IfcWindow":
                    r = 0.1f;
                    g = 0.3f;
                    b = 0.4f;
                    a = 0.7f;
                    break;
                case "IfcFurnishing":
                    r = 0.6f;
                    g = 0.6f;
                    b = 0.6f;
                    a = 0.0f;
                    break;
                case "IfcStair":
                case "IfcStairFlight":
                case "IfcRamp":
                case "IfcRampFlight":
                    r = 0.8f;
                    g = 0.8f;
                    b = 0.8f;
                    a = 0.0f;
                    break;
                case "IfcRailing":
                case "IfcFooting":
                case "IfcPile":
                    r = 0.5f;
                    g = 0.5f;
                    b = 0.5f;
                    a = 0.0f;
                    break;
                // Unknown types, including null, still get a colour; only the return value reports
                // the miss.
                default:
                    r = 0.74f;
                    g = 0.74f;
                    b = 0.74f;
                    a = 0.0f;
                    success = -1;
                    break;
            }

            return success;
        }

        ///
        /// \brief Retrieve a mesh's material object.
        ///
        /// \param doc The document containing the mesh.
        /// \param mesh The geometry object.
        /// \return Material if it's assigned to the mesh, otherwise null.
        ///
        public static Autodesk.Revit.DB.Material getMeshMaterial(Document doc, Mesh mesh)
        {
            if (null == doc || null == mesh)
            {
                return null;
            }

            // Returns null when the material id doesn't resolve to a Material.
            Material material = doc.GetElement(mesh.MaterialElementId) as Material;
            return material;
        }

        ///
        /// \brief Get the color of a 2D geometry object defined in a family.
        ///
        /// \param doc The document containing the geometry object.
        /// \param geom The geometry object.
        /// \return The geometry object's color is a valid one is defined.
        ///
        public static Autodesk.Revit.DB.Color get2DGeometryObjectColor(Document doc, GeometryObject geom)
        {
            if (null == doc || null == geom)
            {
                return null;
            }
            // Might be GraphicsStyle or FillPatternElement.
            GraphicsStyle graphicsStyle = doc.GetElement(geom.GraphicsStyleId) as GraphicsStyle;

            // With no graphics style, black is returned rather than null, so callers of this
            // method see null only for null inputs or a null line colour.
            if (null == graphicsStyle)
            {
                return new Autodesk.Revit.DB.Color(0, 0, 0);
            }

            // Get color of line.
            // Note that a null color is returned if this is a FillPatternElement.
            // use this instead if you need the color of the pattern:  element.FillPatternId.
            Autodesk.Revit.DB.Color color = graphicsStyle.GraphicsStyleCategory.LineColor;

            return color;
        }

        ///
        /// \brief Retrieve the material of a 2D geometry object defined in a family.
        ///
        /// \param doc The document containing the geometry object.
        /// \param geom The geometry object.
        /// \return The geometry object's material object if it's assigned to the mesh, otherwise null.
        ///
        public static Autodesk.Revit.DB.Material getGeometryObjectMaterial(Document doc, GeometryObject geom)
        {
            if (null == doc || null == geom)
            {
                return null;
            }

            GraphicsStyle graphicsStyle = doc.GetElement(geom.GraphicsStyleId) as GraphicsStyle;

            if (null == graphicsStyle)
            {
                return null;
            }

            // Get material collected from the graph style.
            // Note it doesn't distinguish the material, so typically we will get more than one. 
            List<Material> materials = new List<Material>();
            // Can collect several materials; the first one with a valid colour wins, so the order
            // of GetMaterialIds decides the result.
            ICollection<ElementId> materialIds = graphicsStyle.GetMaterialIds(true);
            if (materialIds != null && materialIds.Count > 0)
            {
                foreach (ElementId mId in materialIds)
                {
                    Material material = doc.GetElement(mId) as Material;
                    // Entries can be null here; the loop below skips them.
                    materials.Add(material);
                }
            }

            if (materials.Count == 0)
                return null;
            // Return the first valid material color
            foreach (Material a in materials)
            {
                if (a != null && a.Color.IsValid)
                {
                    return a;
                }
            }
            return null;
        }
    }
}
