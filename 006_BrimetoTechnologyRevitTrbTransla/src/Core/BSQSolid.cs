/*
 * Groups the faces of one Revit solid by the material shown on each face, and picks one primary
 * material for the element that owns the solid. The grouping is built lazily by the first call to
 * GetMaterialIds, GetFaces or GetPrimaryMaterial, then cached in a dictionary for later calls.
 * Faces without a usable material are grouped under ElementId -1. GetPrimaryMaterial first tries
 * the element's own materials by transparency, and only then falls back to the grouped faces by
 * area.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;


namespace Brimeto.Technology.RevitTrbTranslator.Core;
    internal class BSQSolid
    {
        public BSQSolid(Element element, Solid solid)
        {
            this.element = element;
            this.solid = solid;
        }

        public ICollection<ElementId> GetMaterialIds()
        {
            if (!isIninitialzed)
            {
                BuildMaterialMapping();
            }
            return this.material_faces.Keys;
        }

        public Material GetPrimaryMaterial()
        {
            ICollection<ElementId> materials = element.GetMaterialIds(true);
            List<Material> mats = new List<Material>();
            foreach (ElementId materialId in materials)
            {
                Material material = (Material)TranslationManager.GetDocument().GetElement(materialId);
                if (material != null)
                {
                    mats.Add(material);
                }
            }

            // although leftover from old legacy code that didn't use geometry, this is necessary still.
            int maxtransparency = 0;
            Material lastmat = null;
            // Only a material with a valid color and a transparency above zero can be picked here,
            // because the maximum starts at 0. On a tie, the first material found is kept.
            foreach (Material m in mats)
            {
                if (!m.Color.IsValid)
                {
                    continue;
                }
                if (m.Transparency > maxtransparency)
                {
                    maxtransparency = m.Transparency;
                    lastmat = m;
                }
            }

            if (lastmat != null)
            {
                return lastmat;
            }

            if (!isIninitialzed)
            {
                BuildMaterialMapping();
            }
            ICollection<ElementId> matlist = GetMaterialIds();

            if (matlist == null)
            {
                return null;
            }

            // Picks the material whose faces have the largest total area. For example, material A
            // with faces of 2.0 and 1.0 (total 3.0) beats material B with 2.5. Because the -1
            // group takes part, faces without a material can win, and then the check below returns
            // null.
            double maxarea = 0.0;
            foreach (ElementId mat in matlist)
            {
                FaceArray faces = null;
                material_faces.TryGetValue(mat, out faces);
                if (faces == null || faces.Size < 1)
                {
                    continue;
                }
                double area = 0.0;
                foreach (Face f in faces)
                {
                    area += f.Area;
                }
                if (area > maxarea)
                {
                    primaryId = mat;
                    maxarea = area;
                }
            }

            if (primaryId == null || primaryId.Value == -1)
            {
                return null;
            }

            return element.Document.GetElement(primaryId) as Material;
        }


        public FaceArray GetFaces(ElementId matId)
        {
            if (!isIninitialzed)
            {
                this.BuildMaterialMapping();
            }
            // The indexer throws KeyNotFoundException for an id that no face uses.
            return this.material_faces[matId];
        }


        private void BuildMaterialMapping()
        {
            try
            {
                // These early returns leave isIninitialzed false, so the next caller tries to
                // build the mapping again.
                if (element == null || solid == null)
                {
                    return;
                }

                if (solid.Faces.Size == 0)
                {
                    TranslationManager.Logger().LogError(
                        "Error in BSQSolid.BuildMaterialMapping : "
                        + "No faces available for Revit solid!!! "
                        + "Possible invalid Revit geometry. Revit element ID " + element.Id + " - " + element.Category?.BuiltInCategory);
                    return;
                }
                Document pDoc = element.Document;
                foreach (Face f in this.solid.Faces)
                {
                    ElementId mid = null;
                    // A painted material overrides the face's own material.
                    if (pDoc.IsPainted(element.Id, f))
                    {
                        mid = pDoc.GetPaintedMaterial(element.Id, f);
                    }
                    else
                    {
                        mid = f.MaterialElementId;
                    }

                    FaceArray faces = null;
                    if (null != mid && mid.Value != -1)
                    {
                        // TryGetValue returns false only when the material is new, so each
                        // material gets exactly one FaceArray, created the first time it is seen.
                        if (!this.material_faces.TryGetValue(mid, out faces) && faces == null)
                        {
                            faces = new FaceArray();
                            this.material_faces.Add(mid, faces);
                        }
                        faces.Append(f);
                    }
                    else
                    {
                        // Null ids and -1 ids share a single -1 group, so every face lands in some
                        // group.
                        mid = new ElementId(-1);
                        if (!this.material_faces.TryGetValue(mid, out faces) && faces == null)
                        {
                            faces = new FaceArray();
                            this.material_faces.Add(mid, faces);
                        }
                        faces.Append(f);
                    }
                }
            }
            catch (System.Exception exc)
            {
            TranslationManager.Logger().LogException("Error in BuildMaterialMapping "
            + exc.ToString());
            }
            // Reached after a full pass or after a caught exception, so a mapping that failed
            // partway is kept and never rebuilt.
            this.isIninitialzed = true;
        }

        private readonly Dictionary<ElementId, FaceArray> material_faces = new Dictionary<ElementId, FaceArray>();
        private bool isIninitialzed = false;
        /// <summary>
        /// Set by the area pass in GetPrimaryMaterial and kept between calls.
        /// </summary>
        private ElementId primaryId = null;


        private Solid solid;
        private Element element;
    }
