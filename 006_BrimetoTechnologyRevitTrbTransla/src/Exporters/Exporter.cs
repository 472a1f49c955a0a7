/*
 * Serves as the abstract base for exporters that register with a translator and turn Revit
 * elements into entity and geometry records, which subclasses build. The base supplies default
 * no-op lifecycle hooks, the list of files to upload exposed through FileSet, and the world
 * transform for each geometry. The constructor caches a scale matrix along with shared-point and
 * project-base-point matrices taken from TranslationManager. GetMatrix then combines these with a
 * geometry's local matrix according to the current alignment mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.DB;
using Brimeto.Technology.RevitTrbTranslator.Core;
using System.IO;
using Brimeto.Technology.RevitTrbTranslator.Metadata;
using System.Diagnostics;

using WelleVia.Utils.BrimetoConnect;
using WelleVia.Utils.Enums;
using WelleVia.Utils.Revit;
using Color = System.Drawing.Color;

namespace Brimeto.Technology.RevitTrbTranslator.Exporters
{
    /// <summary>
    /// Base class for export setup.
    /// </summary>
    public abstract class Exporter
    {
        public string OutPutFileName { get; protected set; } = null;

        /// <summary>
        /// Static, so every construction overwrites it for all instances; GetScaleMatrix returns
        /// whatever the most recently built exporter stored, or null before any exporter exists.
        /// </summary>
        private static List<double> scaleM = null;

        private readonly List<double> sharedM;

        private readonly List<double> projectBPM;
        protected WelleVia.Utils.BrimetoConnect.UploadFilesDictionary<WelleVia.Utils.BrimetoConnect.UploadFileItem> _FileSet = new WelleVia.Utils.BrimetoConnect.UploadFilesDictionary<WelleVia.Utils.BrimetoConnect.UploadFileItem>();

        internal abstract int MakeGeom(
            string entityguid, string geomguid, string ifctype, string rvttype,
            Element elem,
            ref GTCRvtGeom
            geom,
            Color parColor);

        public abstract string CompressGuid(Guid newGuid);

        internal abstract int MakeEntityandGeom(
            string ifctype, string rvttype,
            Element elem,
            List<GTCRvtGeom> geoms,
            ref string eltGteamGuid,
            bool parSkipGeometry);

        internal abstract int MakeEntityandGeom_ReqularGeom(
            string entityguid,
            string ifctype, string rvttype,
            Element elem,
            List<GTCRvtGeom> geoms);

        internal abstract int MakeEntityandGeom_SymbolGeom(
            string entityguid,
            string ifctype, string rvttype,
            Element elem,
            string symbolid,
            List<GTCRvtGeom> geoms);

        internal abstract string GetTempFileName();

        /// <summary>
        /// Construct the exporter
        /// </summary>
        protected Exporter()
        {
            PropertySetWriter = null;
            // GetScale returns 0.3048, the feet-to-metres factor, so output matrices are scaled
            // from Revit's internal feet into metres.
            scaleM = ConversionUtilities.GetScaleMatrix(GetScale());
            // Both alignment matrices are read once here, so changes to the shared point or
            // project base point after construction do not reach this exporter.
            sharedM = TranslationManager.GetMatrixFromSharedPoint();
            projectBPM = TranslationManager.GetMatrixFromProjectBasePoint();
        }

        protected Exporter(GTCTranslator parTranslator)
            : this()
        {
            Translator = parTranslator;
            Translator.AddExporter(this);
            HasLevel = false;
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public virtual void Initialize()
        {
            if (TranslationManager.Configuration.ProcessRevitIdIfcGuidCache)
            {
                // The cache for the configured document is cleared before the document is added
                // again, so entries from an earlier run are not kept.
                RevitDocIfcGuidRevitIDCache.Instance.Clear(TranslationManager.Configuration.Document);
                RevitDocIfcGuidRevitIDCache.Instance.AddDocument(TranslationManager.Configuration.Document);
            }
        }

        public bool HasLevel { get; protected set; } = false;

        public GTCTranslator Translator { get; private set; }

        /// <summary>
        /// Clear all transprted data out of memeory
        /// </summary>
        public virtual void ClearData()
        {
            return;
        }

        /// <summary>
        /// Write out File. Check exporter class for OutPutFileName
        /// </summary>
        public virtual int WriteExportFiles()
        {
            // Writes nothing and reports 1; subclasses override this to produce OutPutFileName.
            return 1;
        }

        internal static double GetScale()
        {
            return 0.3048;
        }

        internal static List<double> GetScaleMatrix()
        {
            return scaleM;
        }

        public static ModelUploadAlignmentMode GetAlignmentMode()
        {
            return TranslationManager.GetAlignmentMode();
        }

        internal int GetMatrix(GTCRvtGeom geom, ref List<double> out_matrix)
        {
            // A null geometry returns -1 and leaves out_matrix unchanged; every other path returns
            // 1.
            if (geom == null)
                return -1;
            // A missing or empty geometry matrix falls back to the unit matrix, so only scaling
            // and alignment apply.
            List<double> localM = ConversionUtilities.GetUnitMatrix();
            if (geom.matrix != null && geom.matrix.Any())
                localM = geom.matrix;
            switch (TranslationManager.GetAlignmentMode())
            {
                // No alignment needs no extra transform here, only the unit scaling.
                case ModelUploadAlignmentMode.None:
                    // The scale matrix is always the left operand, so any alignment matrix is
                    // multiplied onto the local matrix before scaling is applied.
                    out_matrix = ConversionUtilities.MatrixMultiply(scaleM,
                        localM);
                    break;
                // Shared coordinates move the model by the shared-point matrix.
                case ModelUploadAlignmentMode.SharedCoordinates:
                    List<double> tempMatrix = ConversionUtilities.MatrixMultiply(sharedM, localM);
                    out_matrix = ConversionUtilities.MatrixMultiply(scaleM, tempMatrix);
                    break;
                case ModelUploadAlignmentMode.ProjectBasePoint:
                    List<double> tempMatrix1 = ConversionUtilities.MatrixMultiply(projectBPM, localM);
                    out_matrix = ConversionUtilities.MatrixMultiply(scaleM, tempMatrix1);
                    break;
                default:
                    // An unrecognised mode asserts in debug builds and behaves like None
                    // otherwise.
                    Debug.Assert(false, "unknown alignment mode");
                    out_matrix = ConversionUtilities.MatrixMultiply(scaleM,
                        localM);
                    break;
            }
            return 1;
        }

        internal static bool IsValidSharedCoordinate()
        {
            // Every call returns true.
            bool ret = true;
            return ret;
        }

        /// <summary>
        /// PropertySetWriter to store properties into Database
        /// </summary>
        internal PropertySetWriter PropertySetWriter { get; set; }

        public virtual bool PrepareFiles()
        {
            // Reports success without preparing anything; subclasses override this when files must
            // exist before upload.
            return true;
        }

        public WelleVia.Utils.BrimetoConnect.UploadFilesDictionary<WelleVia.Utils.BrimetoConnect.UploadFileItem> FileSet
        {
            get { return _FileSet; }
            // Only subclasses can replace the whole dictionary; the getter returns the same
            // instance that was stored.
            protected set
            {
                _FileSet = value;
            }
        }
    }
}
