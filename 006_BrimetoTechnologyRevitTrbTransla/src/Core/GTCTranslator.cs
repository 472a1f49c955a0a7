/*
 * Translates an open Revit document into export data by walking its built-in categories,
 * collecting each visible element's geometry, and passing it to every registered exporter. The
 * constructor stores the IFC type mapper, installs the configuration in TranslationManager, orders
 * the levels by elevation and numbers the IFC types. Callers register exporters with AddExporter
 * and then call Process. Process records the view's detail level and the progress reporter, then
 * runs TranslateDocument: imports first, then each category, then deleted elements, a thumbnail,
 * file writing and upload preparation. Most methods read shared state through the static
 * TranslationManager, so the configuration must be set before anything else runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;

using Autodesk.Revit.DB;

using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.RevitTrbTranslator.Utils;

using WelleVia.Utils;
using WelleVia.Utils.BrimetoConnect;
using WelleVia.Localizations.Resources;
using Autodesk.Revit.DB.Structure;
using Brimeto.Technology.RevitTrbTranslator.Models;
using Autodesk.Revit.DB.Architecture;

using Color = System.Drawing.Color;

namespace Brimeto.Technology.RevitTrbTranslator.Core
{
    public class GTCTranslator : IDisposable
    {
        /// <summary>
        /// Looked up by Revit category string. Item1 is the IFC type name and Item2 the has-solid
        /// flag that is passed to the exporters.
        /// </summary>
        private readonly IfcTypeMapper mapper;

        /// <summary>
        /// Being a HashSet, adding the same exporter twice keeps one entry. Its iteration order
        /// decides which exporter's result SaveExportFiles and PrepareUploadFiles end up returning.
        /// </summary>
        private readonly HashSet<Exporter> mExporters = new HashSet<Exporter>();

        /// <summary>
        /// These three maps and set_xrefpath are replaced with empty instances at the start of each
        /// TranslateDocument run. Values from an earlier run do not carry over.
        /// </summary>
        internal Hashtable map_entity_type = new Hashtable();
        internal Hashtable map_entity_level = new Hashtable();
        internal Hashtable map_geom_entity = new Hashtable();
        /// <summary>
        /// Cache of geometry lists keyed by the hash code of a symbol's GeometryElement. Both
        /// geometry walkers read it. Unlike the maps above, TranslateDocument does not reset it.
        /// </summary>
        private readonly Hashtable map_symbolid_geoms = new Hashtable();

        internal IOrderedEnumerable<Autodesk.Revit.DB.Level> OrderedLevels
        {
            get { return orderedLevels; }
            set { orderedLevels = value; }
        }

        /// <summary>
        /// Holds a deferred LINQ query, not a list. Each enumeration, for example in GetLevel, runs
        /// the element collector again against the document that was captured.
        /// </summary>
        private IOrderedEnumerable<Autodesk.Revit.DB.Level> orderedLevels = null;

        internal SortedSet<String> set_xrefpath = new SortedSet<String>();

        /// <summary>
        /// Maps each distinct IFC type name from the mapper to a 1-based index that
        /// InitializeIfcTypeIndexing assigns.
        /// </summary>
        private Dictionary<string, int> ifctype_index = new Dictionary<string, int>();

        internal Dictionary<string, int> IfcType_Index
        {
            get { return ifctype_index; }
            set { ifctype_index = value; }
        }

        /// <summary>
        /// Set from the document's DisplayUnitSystem at the start of TranslateDocument, so it is
        /// empty until a translation starts.
        /// </summary>
        internal String UnitSystem;

        internal GTCPropertySets PropertySetHandler { get; private set; }

        protected UploadFilesDictionary<UploadFileItem> mUploadFiles = new UploadFilesDictionary<UploadFileItem>();

        /// <summary>
        /// 0.3048 squared is 0.09290304, the factor that turns square feet into square metres.
        /// </summary>
        private readonly double SqFtTosqMeters = Math.Pow(0.3048, 2);

        /// <summary>
        /// Non-null only while Process is running. ElementsTranslateByType calls MoveMessageQueue
        /// on it, so translation must go through Process.
        /// </summary>
        private TrbTranslatorProgressReporter currentProgressReporter = null;

        // TranslationCommand is providing formatted config, since serializer & deserializer can't handle Revit objects
        public GTCTranslator(TranslationConfiguration config, IfcTypeMapper mapper)
        {
            // The mapper must be assigned before InitializeIfcTypeIndexing runs, because that
            // method reads it. SetConfiguration must also come first, since later code reads
            // TranslationManager.
            this.mapper = mapper;
            PropertySetHandler = new GTCPropertySets(this);
            TranslationManager.SetConfiguration(config);

            FindAndSortLevels(config.Document);
            InitializeIfcTypeIndexing();
        }

        #region IDisposable Support

        /// <summary>
        /// The finalizer and Dispose only set _disposedValue. No resources are released in either
        /// path.
        /// </summary>
        ~GTCTranslator()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                }

                _disposedValue = true;
            }
        }

        #endregion

        /// <summary>
        /// Always returns 1. The exporter's data is cleared and it is registered with the property
        /// set handler even when the HashSet already holds it.
        /// </summary>
        public int AddExporter(Exporter parExporter)
        {
            mExporters.Add(parExporter);
            parExporter.ClearData();
            PropertySetHandler.AddExporter(parExporter);
            return 1;
        }


        /// <summary>
        /// Merges every exporter's FileSet into the same instance dictionary. Calling this again
        /// merges into the result of the earlier call instead of starting fresh.
        /// </summary>
        public UploadFilesDictionary<UploadFileItem> GetExportedFiles()
        {
            foreach (var exp in mExporters)
            {
                mUploadFiles.Merge(exp.FileSet);
            }

            return mUploadFiles;
        }

        public void FindAndSortLevels(Document doc)
        {
            // Levels are sorted by ascending elevation. The ElementClassFilter is built with
            // inverted set to false, so it keeps only Level elements.
            orderedLevels =
            from e in new FilteredElementCollector(doc)
                    .WherePasses(new ElementClassFilter(typeof(Level), false))
                    .Cast<Level>()
            orderby e.Elevation
            select e;
        }

        /// <summary>
        /// Assigns increasing indices to unique, non-null IFC names in the order the mapper yields
        /// them. For example, the values (IfcWall), (IfcSlab), (IfcWall) give IfcWall=1 and
        /// IfcSlab=2, and the repeated IfcWall is skipped.
        /// </summary>
        private void InitializeIfcTypeIndexing()
        {
            if (mapper == null || mapper.Values == null)
            {
                return;
            }

            // Null names are never added to the set. Contains(null) therefore returns false, and
            // the null check below is what filters them out.
            var names = new HashSet<string>();
            int ix = 0;
            foreach (Tuple<string, bool> v in mapper.Values)
            {
                if (names.Contains(v.Item1))
                {
                    continue;
                }

                if (v.Item1 != null)
                {
                    names.Add(v.Item1);
                    ifctype_index.Add(v.Item1, ++ix);
                }
            }
        }

        /// <summary>
        /// Mass and Rooms elements cannot be collected from the 3D view, so TranslateDocument
        /// collects them from the whole document. The category is compared through its enum name
        /// string.
        /// </summary>
        private bool IsInvisibleInDefault3D(ref BuiltInCategory category)
        {

            if (category.ToString().CompareTo("OST_Mass") == 0 || category.ToString().CompareTo("OST_Rooms") == 0) return true;

            return false;
        }

        /// <summary>
        /// Section boxes and volumes of interest are always skipped. Rooms and Mass are skipped
        /// only when room translation is switched off in the configuration.
        /// </summary>
        private bool IsSkipCategory(BuiltInCategory category) // Categories must be ignored to avoid error in exporter classes.
        {
            if (category.ToString().CompareTo("OST_SectionBox") == 0) return true;
            else if (category.ToString().CompareTo("OST_VolumeOfInterest") == 0) return true;
            else if (category.ToString().CompareTo("OST_Rooms") == 0 || category.ToString().CompareTo("OST_Mass") == 0)
            {
                if (TranslationManager.IsRoomTranslate() == false) return true;
            }
            return false;
        }

        /// <summary>
        /// Shows a warning with Continue and Cancel buttons. Choosing the first button switches the
        /// upload alignment to original coordinates and returns true. Any other result returns
        /// false and leaves the configuration as it was.
        /// </summary>
        private bool ContinueSharedCoordinate()
        {

            string actionString = Strings.MSG_ACTION_CONTINUE;
            string cancelString = Strings.MSG_ACTION_CANCEL;

            MessageInfo mi = new MessageInfo() {  Message = String.Format(ToastMessages.TRBTRAN_SHARED_COORD_TOO_FAR, actionString),
                    MessageType = MessageType.Warning, ActionButtonText_1 = actionString, ActionButtonText_2 = cancelString};

            MessageResult result = TranslationManager.ShowMessage(mi);

            if (result == MessageResult.Action1)
            {
                TranslationManager.Configuration.ModelUploadAlignmentMode = WelleVia.Utils.Enums.ModelUploadAlignmentMode.OriginalCoordinates;
                return true;
            }
            else
            {
                return false;
            }
        }
      

        /// <summary>
        /// Returns 1 on success. It returns 0 when cancelled, when an exporter step yields 0, when
        /// nothing was written, or when upload preparation fails. It returns -1 on a Revit
        /// InvalidOperationException. Exceptions inside one category are logged and that category
        /// is skipped, so a single bad category does not stop the run.
        /// </summary>
        protected int TranslateDocument()
        {
            // get data which is set by TranslationCommand
            TrbTranslatorProgressReporter progressReporter = TranslationManager.Configuration.ProgressReporter;

            CancellationToken cToken = TranslationManager.Configuration.CancellationToken;

            RvtDocumentChange? documentChanges = TranslationManager.Configuration.DocumentChanges;

            HashSet<ElementId>? ignoredElements = TranslationManager.Configuration.IgnoredElements;

            Document doc = TranslationManager.GetDocument();

            try
            {
                UnitSystem = doc.DisplayUnitSystem.ToString();

                this.map_entity_type = new Hashtable();
                this.map_entity_level = new Hashtable();
                this.map_geom_entity = new Hashtable();
                this.set_xrefpath = new SortedSet<String>();

                // Each exporter is initialized only after the maps are cleared and before any
                // element is passed to it.
                foreach (var exp in this.mExporters) exp.Initialize();

                Categories categories = doc.Settings.Categories;
                int numCategories = categories.Size;

                Array bics;
                // For a partial update, only the categories of added or updated elements that have
                // a category are visited. Union removes duplicates, so a category with many
                // changes is still translated only once.
                if (documentChanges != null)
                {
                    var addedBics = documentChanges.Value.AddedElements.Values
                        .ToList().Where(e => e.Category != null).Select(e => e.Category.BuiltInCategory);

                    var updatedBics = documentChanges.Value.UpdatedElements.Values
                        .ToList().Where(e => e.Category != null).Select(e => e.Category.BuiltInCategory);

                    var allChangedBics = addedBics.Union(updatedBics);

                    bics = allChangedBics.ToArray();
                }
                else
                {
                    // For a full translation, every BuiltInCategory enum value is tried. Values
                    // with no Category in this document are skipped by the null check below.
                    bics = Enum.GetValues(typeof(BuiltInCategory));
                }
                // Progress is measured against the number of categories actually iterated, not
                // against the document's category count.
                numCategories = bics.Length;

                View3D view3d = TranslationManager.GetCurrentView3d();
                bool isRfa = TranslationManager.IsRfaFile();

                //* First Imported Data such as DWG, SAT file....
                List<Element> elementsImports;
                // In a project, imports are collected from the current 3D view. In a family file
                // they are collected from the whole document, with no change or ignore filtering.
                if (!isRfa)
                {
                    var lstImports = new FilteredElementCollector(doc, view3d.Id)
                    .OfClass(typeof(ImportInstance))
                    .ToElements();

                    // Change filtering takes priority over the ignore list. When documentChanges
                    // is present, ignoredElements is not consulted.
                    if (documentChanges != null)
                    {
                        elementsImports = lstImports
                        .Where(el => documentChanges.Value.AddedElements.ContainsKey(el.Id)
                            || documentChanges.Value.UpdatedElements.ContainsKey(el.Id))
                        .ToList();

                    }
                    else if (ignoredElements != null)
                    {
                        elementsImports = lstImports
                            .Where(e => !ignoredElements.Contains(e.Id)).ToList();
                    }
                    else
                    {
                        elementsImports = lstImports.ToList();
                    }
                }
                else
                {
                    elementsImports = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance))
                    .ToElements()
                    .ToList();
                }
                // Imports are translated before any category, under "Imported Data" and
                // "IfcProxy". Here the two strings are passed in the same order as the
                // category loop, the IFC type first and the Revit type second.
                if (elementsImports.Count > 0)
                {
                    TranslationManager.Logger().LogInfo("Start translating category  Imported Data");
                    int numBytes = ElementsTranslateByType(view3d, "IfcProxy", "Imported Data", elementsImports);
                    // A 0 from the element loop means cancellation or a geometry walk that was
                    // cancelled, so the whole translation stops.
                    if (numBytes == 0) return 0;
                    TranslationManager.Logger().LogInfo("End translating category  Imported Data");
                }

                int cat_index = 0, total_count = bics.Length;
                foreach (BuiltInCategory bic in bics)
                {
                    cat_index++;
                    // For example, the 3rd of 12 categories reports 25 percent. The double cast
                    // prevents integer division before the multiplication by 100.
                    int precentage = (int) (((double)cat_index * 100) / total_count);
                    progressReporter.SetProgress(TrbTranslatorProgressReporter.Phases.ProcessingRevit, precentage);

                    // note!
                    // if token is cancelled in this main loop,
                    // then all exporters must be cancelled, too
                    if (cToken.IsCancellationRequested) return 0;

                    if (IsSkipCategory(bic)) // Categories must be ignored to avoid error in exporter classes.
                    {
                        continue;
                    }

                    if (isRfa && bic.ToString().CompareTo("OST_ImportObjectStyles") == 0) // if rfa, no need to check import objects
                    {
                        continue;
                    }

                    try
                    {
                        // The Categories indexer is given the enum value directly. BuiltInCategory
                        // values that are not real categories throw or return null, and both cases
                        // lead to skipping.
                        Category category = categories[bic];
                        if (category == null) continue;

                        List<Element> elements = null;
                        BuiltInCategory tempbic = bic;

                        // Optimize by using the current view in Revit: get elements from the doc restricted to the current 3D view unless it's a family file.
                        // There are also categories that are not visible in the default 3D view -- we need to loop them over all elements in the document.
                        if (!isRfa && !IsInvisibleInDefault3D(ref tempbic))
                        {
                            var lstElem = new FilteredElementCollector(doc, view3d.Id)
                            .OfCategory(bic)
                            .ToElements();

                            if(documentChanges != null)
                            {
                                elements = lstElem
                                .Where(le => documentChanges.Value.AddedElements.ContainsKey(le.Id)
                                    || documentChanges.Value.UpdatedElements.ContainsKey(le.Id))
                                .ToList();

                            }
                            else if(ignoredElements != null)
                            {
                                elements = lstElem
                                .Where(e => !ignoredElements.Contains(e.Id)).ToList();
                            }
                            else
                            {
                                elements = lstElem.ToList();
                            }
                        }
                        else
                        {
                            // This branch covers family files and categories that are invisible in
                            // the default 3D view. It collects from the whole document and ignores
                            // both the change set and the ignore list.
                            elements = new FilteredElementCollector(doc)
                            .OfCategory(bic)
                            .ToElements()
                            .ToList();
                        }                                  

                        if (elements.Count > 0)
                        {
                            String rvttype = bic.ToString();
                            Debug.Print(rvttype);

                            String ifctype = null;
                            try
                            {
                                Tuple<String, bool> mapperval;
                                // Categories missing from the mapper fall back to
                                // IfcBuildingElementProxy, whether the lookup returns null or
                                // throws KeyNotFoundException.
                                mapper.TryGetValue(rvttype, out mapperval);
                                if (mapperval != null) ifctype = mapperval.Item1;
                                else ifctype = "IfcBuildingElementProxy"; // default for unknown categories
                            }
                            catch (KeyNotFoundException)
                            {
                                TranslationManager.Logger().LogError("Unknown category encountered: " + rvttype);
                                ifctype = "IfcBuildingElementProxy"; // default for unknown categories
                            }
                            Debug.Print(ifctype);

                            // setup stuff
                            var mLevelOfDetailTranslation = bic;
                            // The level of detail is chosen per category from the IFC type and the
                            // element count. RetrieveGeometry later reads it back through
                            // GetLevelOfDetail.
                            TranslationManager.SetLevelOfDetail(mLevelOfDetailTranslation, ifctype, elements.Count);

                            // core code
                            if (ifctype != null)
                            {
                                // A Lines category with more than 10000 elements is logged and
                                // skipped entirely. Up to 10000 are translated normally.
                                if (bic.ToString() == "OST_Lines" && elements.Count > 10000)
                                {
                                    TranslationManager.Logger().LogInfo("Start translating category " + bic.ToString() + "  " + (elements.Count).ToString());
                                    TranslationManager.Logger().LogInfo("Skip translating category " + bic.ToString() + "because too much small line segment");
                                    continue;
                                }
                                else
                                {
                                    TranslationManager.Logger().LogInfo("Start translating category " + bic.ToString() + "  " + (elements.Count).ToString());
                                    TranslationManager.Logger().LogInfo("LevelOfDetail " + bic.ToString() + "  " + (TranslationManager.GetLevelOfDetail()).ToString());
                                    // An Undefined level of detail means this category is not
                                    // translated at all.
                                    if (TranslationManager.GetLevelOfDetail() == ViewDetailLevel.Undefined)
                                    {
                                        TranslationManager.Logger().LogInfo($"{bic.ToString()} :  Skip Translation");
                                        continue;
                                    }
                                }
                                int numBytes = ElementsTranslateByType(view3d, ifctype, rvttype, elements);
                                if (numBytes == 0) return 0;

                                TranslationManager.Logger().LogInfo("End translating category " + bic.ToString());
                            }
                        }
                    }

                    catch (Exception ex)
                    {
                        TranslationManager.Logger().LogException(ex.ToString());
                    }
                }

                // Process deleted elements
                if (documentChanges != null && documentChanges.Value.DeletedElements.Count > 0)
                {
                    var solrelioExporter = mExporters.First() as Exporter_SolreLio;
                    foreach (var item in documentChanges.Value.DeletedElements)
                    {
                        var solrelioId = GetGuidFromUniqueId(item).ToString();
                        solrelioExporter.CreateSolreLioEntity("Generic - 8\"", "IFCWALL", solrelioId, "", null);
                    }
                }


                progressReporter.SetDone(TrbTranslatorProgressReporter.Phases.ProcessingRevit);


                // Save a thumbnail image now that we are still in the right context
                // We will use this image later when saving enhanced metadata
                if (documentChanges != null)
                {
                    TranslationManager.Logger().LogInfo("Creating a partial TRB, skipping thumbnail...");
                }
                else
                {
                    TranslationManager.Logger().LogInfo("Creating thumbnail...");
                    var view = view3d;
                    TranslationManager.SaveThumbnailImageFromView(view);

                    // move progress to saving step, changes the progress bar just a bit
                    progressReporter.SetProgress(TrbTranslatorProgressReporter.Phases.SaveLocalFiles, 20);

                }

                // A non-positive result from the writers ends the run with 0 before any upload
                // preparation.
                int nSaved = SaveExportFiles();

                // move progress to SaveLocalFiles step, regardless if it takes long or not
                progressReporter.SetProgress(TrbTranslatorProgressReporter.Phases.SaveLocalFiles, 70);

                if (nSaved <= 0)
                {
                    TranslationManager.Logger().LogInfo("No elements translated. Aborted TRB file creation.");
                    return 0;
                }

                var nRet = PrepareUploadFiles();

                progressReporter.SetDone(TrbTranslatorProgressReporter.Phases.SaveLocalFiles);

                if (nRet < 0)
                {
                    return 0;
                }
            }

            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                TranslationManager.Logger().LogException(ex.ToString());
                return -1;
            }



            return 1;
        }

        /// <summary>
        /// Every exporter writes its files, but only the value returned by the last exporter
        /// iterated is kept. With no exporters the result is 0, which TranslateDocument treats as
        /// nothing translated.
        /// </summary>
        public int SaveExportFiles()
        {
            int nRet = 0;
            foreach (var exp in mExporters)
            {
                nRet = exp.WriteExportFiles();
            }
            return nRet;
        }

        /// <summary>
        /// Maps each exporter's PrepareFiles result to 0 for true and -1 for false. Only the last
        /// exporter's outcome is returned, and with no exporters the result is 0.
        /// </summary>
        public int PrepareUploadFiles()
        {
            int nRet = 0;
            foreach (var exp in mExporters)
            {
                nRet = exp.PrepareFiles() == true ? 0 : -1;
            }
            return nRet;
        }

        public static string CreateGuid() { return Guid.NewGuid().ToString(); }


        // Check if symbol geometry is containing a valid GeometryInstance
        protected bool HasSymbolGeom(ref GeometryElement geomElem)
        {

            int nObj = geomElem.Count();
            if (nObj == 0) return false;

            foreach (GeometryObject obj in geomElem)
            {
                GeometryInstance geomInstance = obj as GeometryInstance;
                if (geomInstance != null)
                {
                    GeometryElement geomSymbol = geomInstance.GetSymbolGeometry();

                    if (geomSymbol != null)
                    {
                        foreach (GeometryObject geomObj in geomSymbol)
                        {

                            // Get Solid
                            Autodesk.Revit.DB.Solid solid = geomObj as Autodesk.Revit.DB.Solid;
                            if (null != solid)
                            {
                                return true;
                            }

                            Autodesk.Revit.DB.Mesh mesh = geomObj as Autodesk.Revit.DB.Mesh;
                            if (mesh != null)
                            {
                                return true;
                            }

                            Autodesk.Revit.DB.Face face = geomObj as Autodesk.Revit.DB.Face;
                            if (face != null)
                            {
                                return true;
                            }
                        }
                    }
                }

            }
            return false;
        }


        /// <summary>
        /// Uses default Options with no view. The returned id is the hash code of the first
        /// instance's symbol geometry, and -1 means there is no geometry, no surface-bearing
        /// symbol, or an empty symbol.
        /// </summary>
        protected int GetSymbolId(ref Element elem)
        {
            Autodesk.Revit.DB.Options geomOptions = new Autodesk.Revit.DB.Options();

            GeometryElement geomElem = elem.get_Geometry(geomOptions);

            int nObj = geomElem.Count();
            if (nObj == 0)
            {
                return -1;
            }

            if (!HasSymbolGeom(ref geomElem))
            {
                return -1;
            }

            foreach (GeometryObject obj in geomElem)
            {

                GeometryInstance geomInstance = obj as GeometryInstance;
                if (geomInstance != null)
                {
                    GeometryElement geomSymbol = geomInstance.GetSymbolGeometry();
                    if (geomSymbol == null)
                    {
                        continue;
                    }
                    int nSymbolObj = geomSymbol.Count();

                    if (nSymbolObj == 0) return -1;

                    // GetSymbolGeometry is called again here, so the hash is taken from a second
                    // call's result and not from geomSymbol.
                    int hashId = geomInstance.GetSymbolGeometry().GetHashCode();
                    return hashId;
                }
            }
            return -1;
        }

        /// <summary>
        /// An element counts as hidden when it is hidden itself or when any category up its parent
        /// chain is not visible in the view. The loop stops at the first hidden level. A Revit
        /// InvalidOperationException is logged and treated as hidden.
        /// </summary>
        static private bool IsHiddenElementOrCategory(ref Element e, View view)
        {
            try
            {
                bool isHidden = e.IsHidden(view);
                Category category = e.Category;
                for (; !isHidden && category != null; category = category.Parent)
                    isHidden = !category.get_Visible(view);

                return isHidden;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                TranslationManager.Logger().LogException(ex.ToString());
                return true;
            }
        }

        // Group elements by setid from RetrieveGeometry and Translate them, while discarding hidden objects.
        protected int ElementsTranslateByType(View3D view3d, string ifctype, string rvttype, ICollection<Element> lstElem)
        {
            bool isRfa = TranslationManager.IsRfaFile();
            int elem_index = 0, count_elems = 0;

            int nUpdateUI_count = 0;

            foreach (Element e in lstElem)
            {

                if (TranslationManager.Configuration.CancellationToken.IsCancellationRequested)
                {
                    return 0;
                }

                if (e == null) continue;
                else
                {
                    nUpdateUI_count++;
                    // The UI message queue is pumped once every 5 processed elements. Null
                    // elements do not count toward the 5.
                    if (nUpdateUI_count == 5)
                    {
                        currentProgressReporter.MoveMessageQueue();
                        nUpdateUI_count = 0;
                    }

                    // @cond doxygen_ignore_preprocessor
                    long elem_id = e.Id.Value;
                    TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.High,
                        $"------------------  Processing element : {ifctype} ( {rvttype} ) GUID : { e.UniqueId} ID  = {elem_id}");

                    
                    // @endcond

                    if (isRfa)
                    {
                        // In a family file, FamilySymbol elements are skipped, so only placed
                        // geometry is sent to the exporters.
                        if (e is FamilySymbol) continue;
                    }

                    // When ifctype arrives null it is resolved from the first non-symbol element.
                    // Because the parameter is reassigned, that value is then reused for every
                    // later element in the list.
                    if (ifctype == null)
                    {
                        ifctype = GetIfcType(e, rvttype);
                    }

                    // Dynamo sometimes provide null view3d
                    if (view3d != null)
                    {
                        // Only the element's own hidden flag is checked here. Category visibility
                        // is handled by the view-filtered collectors and by IsHiddenGeometry.
                        if (e.IsHidden(view3d)) continue;
                    }

                    try
                    {
                        elem_index++;
                        TranslationManager.Logger().LogDebug(LoggerBase.DebugLevelEnum.High, $"Element {elem_index} : ");
                        List<GTCRvtGeom> geoms = new List<GTCRvtGeom>();

                        int ret = RetrieveGeometry(e, ref geoms);
                        if (ret == 0) return 0;
                        // -1 means no usable geometry. An element that yields an empty list is
                        // also skipped without reaching any exporter.
                        if (ret == -1 || geoms.Count < 1) continue;

                        string product_guid = "";

                        bool has_solid = false;
                        if(mapper.ContainsKey(rvttype))
                        {
                            has_solid = mapper[rvttype].Item2;
                        }
                        foreach (var exp in this.mExporters)
                        {
                            // product_guid is passed by ref through every exporter in turn, so the
                            // property set step receives whatever value the last exporter left in
                            // it.
                            int ret1 = exp.MakeEntityandGeom(ifctype, rvttype, e, geoms, ref product_guid, has_solid);
                            // Any negative exporter result overwrites ret. Property sets are
                            // skipped only when that value is exactly -1.
                            if (ret1 < 0) ret = ret1; // return error
                        }
                        if (ret != -1)
                        {
                            if (TranslationManager.Configuration.PSetInclusionLevel != TranslationPsetLevel.None)
                            {
                                PropertySetHandler.ProcessElementPropertySet(e, product_guid, ifctype);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TranslationManager.Logger().LogException(ex.ToString());
                    }
                    count_elems++;
                }
            } // foreach (Element e in lstElem)

            return 1;
        }

        // Get Revit model's volume and area in meters.
        public int GetVolumeAndArea(Element elem, ref double vol, ref double area)
        {
            vol = -1.0;
            area = -1.0;

            Autodesk.Revit.DB.Options geomOptions = new Autodesk.Revit.DB.Options();
        
            GeometryElement geomElem = elem.get_Geometry(geomOptions);

            if (null == geomElem) return -1;

            List<Autodesk.Revit.DB.Solid> solids = new List<Solid>();

            // Get Solids
            GTCGeomUtil.GetSolids(geomElem, ref solids);

            // When there are no solids, only area is computed from meshes and vol stays -1. When
            // there are no meshes either, area also stays -1.
            if (solids.Count < 1)
            {
                // Compute surface areas by using Mesh objects.

                GetMeshSurfaceArea(geomElem, ref area);

                return 1;
            }
            else
            {
                foreach (Solid solid in solids)
                {
                    // The -1 sentinels are reset to 0 before the first solid is added. For
                    // example, a single solid of 100 cubic feet gives vol of about 2.83 cubic
                    // metres.
                    if (vol < 0) vol = 0; // as start.
                    if (area < 0) area = 0;

                    area += Math.Pow(0.3048,2) * solid.SurfaceArea; // Revit uses internal units(feet). 1 foot = 0.3048 Meters.
                    vol += Math.Pow(0.3048,3) * solid.Volume;
                }

                return 1;
            }

                
        }

        #region METHODS_FOR_GEOMETRY
        // Compute mesh, or the sum of all triangles' surface areas.
        internal double ComputeMeshArea(Mesh mesh)
        {
            double meshSurfaceArea = 0.0;

            if (null == mesh)
                return -1.0;

            // iterate over the triangles of this mesh
            for (int i = 0; i < mesh.NumTriangles; ++i)
            {
                MeshTriangle triangle = mesh.get_Triangle(i);

                // get the triangle area from the cross-product of two sides
                // (area of the parallelogram they make)
                XYZ p1 = triangle.get_Vertex(0);
                XYZ p2 = triangle.get_Vertex(1);
                XYZ p3 = triangle.get_Vertex(2);
                XYZ v1 = p2 - p1;
                XYZ v2 = p3 - p1;
                XYZ v3 = v1.CrossProduct(v2);
                meshSurfaceArea += 0.5 * v3.GetLength();
            }

            return meshSurfaceArea;
        }

        /// <summary>
        /// Only adds to area when at least one mesh is found. The -1 sentinel is replaced with 0
        /// before the first mesh is added, and each mesh area is converted from square feet with
        /// SqFtTosqMeters.
        /// </summary>
        private void GetMeshSurfaceArea(GeometryElement geomElem, ref double area)
        {
            if (null == geomElem) return;


            List<Mesh> meshes = new List<Mesh>();

            // Get Meshes
            GTCGeomUtil.GetMesh(geomElem, ref meshes);

            if (meshes.Count < 1) // No Mesh Object. Just Return.
            {
                return;
            }

            if (area < 0) area = 0; // as start.

            foreach (Mesh mesh in meshes)
            {
                double meshArea = ComputeMeshArea(mesh);
                area += SqFtTosqMeters * meshArea;
            }
        }

        #endregion METHODS_FOR_GEOMETRY




        // Retieve Geometry Data from Revit element
        // Get Geometry from Element.
        private int RetrieveGeometry(Element elem, ref List<GTCRvtGeom> geoms)
        {
            Autodesk.Revit.ApplicationServices.Application app = TranslationManager.GetApplication();
            View view = TranslationManager.GetCurrentView3d();

            Autodesk.Revit.DB.Options options = app.Create.NewGeometryOptions();
            options.View = view;
            // The options are bound to the current 3D view, so view visibility and detail level
            // shape the geometry that comes back.
            options.IncludeNonVisibleObjects = false;

            // If the translation level of detail differs from the view's, set it on the view when the view allows it.
            ViewDetailLevel lod = TranslationManager.GetLevelOfDetail();
            // Changing the view's detail level alters the live view. Process records the initial
            // level beforehand and restores it in its finally block. A failed assignment is only
            // logged.
            if(lod != options.View.DetailLevel)
            {
                if(options.View.CanModifyDetailLevel())
                {
                    try
                    {
                        options.View.DetailLevel = TranslationManager.GetLevelOfDetail();
                    }
                    catch (Exception e)
                    {
                        TranslationManager.Logger().LogException($"Trying to set View.DetailLevel = {e}");
                    }
                }
            }

            GeometryElement geomElem = elem.get_Geometry(options);

            if (null == geomElem) return -1;

            // Parse GeometryElement
            int ret = RetrieveGeometryfromGeomElement(elem, geomElem, ref geoms);

            return ret;
        }

        // Save the instance transformation matrix data to the geometries of a symbol.
        // Transformation matrix data.
        //
        // (_matrix[0],  _matrix[1],  _matrix[2],  _matrix[3],
        // _matrix[4],  _matrix[5],  _matrix[6],  _matrix[7],
        // _matrix[8],  _matrix[9],  _matrix[10], _matrix[11],
        // _matrix[12], _matrix[13], _matrix[14], _matrix[15])
        private void SaveSymbolDataToGeoms(ref GeometryInstance geomInstance, ref List<GTCRvtGeom> geoms)
        {
            // The 16 values are row-major, with BasisX, BasisY and BasisZ as the first three rows,
            // each padded with 0, and Origin plus 1 as the last row. For example, identity axes
            // translated by (10,0,0) give 1,0,0,0, 0,1,0,0, 0,0,1,0, 10,0,0,1.
            List<double> m_data_list = new List<double>();

            Autodesk.Revit.DB.Transform mat = geomInstance.Transform;
            m_data_list.Add(mat.BasisX.X);
            m_data_list.Add(mat.BasisX.Y);
            m_data_list.Add(mat.BasisX.Z);
            m_data_list.Add(0.0);

            m_data_list.Add(mat.BasisY.X);
            m_data_list.Add(mat.BasisY.Y);
            m_data_list.Add(mat.BasisY.Z);
            m_data_list.Add(0.0);

            m_data_list.Add(mat.BasisZ.X);
            m_data_list.Add(mat.BasisZ.Y);
            m_data_list.Add(mat.BasisZ.Z);
            m_data_list.Add(0.0);

            m_data_list.Add(mat.Origin.X);
            m_data_list.Add(mat.Origin.Y);
            m_data_list.Add(mat.Origin.Z);
            m_data_list.Add(1.0);

            // Skip handling Symbol Geometry if it is empty.
            GeometryElement symbGeom = geomInstance.GetSymbolGeometry();
            // When the symbol geometry is null, the geoms are left without a matrix and without
            // symbol flags.
            if (symbGeom == null) return;

            ElementId symbolGeomId = geomInstance.GetSymbolGeometryId();
            string symbolId = symbolGeomId.AsUniqueIdentifier();

            // All geoms receive the same list instance as their matrix, so a later change to one
            // matrix would be visible through all of them.
            foreach (GTCRvtGeom geom in geoms)
            {
                geom.matrix = m_data_list;
                geom.issymbol = true;
                geom.symbolid = symbolId;
            }
        }

        // Check if GeometryObject is hidden.
        private bool IsHiddenGeometry(GeometryObject geomObj)
        {
            bool isHidden = false;

            // Geometry without a graphics style is never treated as hidden.
            ElementId id = geomObj.GraphicsStyleId;
            if (id != ElementId.InvalidElementId)
            {
                Document doc = TranslationManager.GetDocument();
                GraphicsStyle gs = doc.GetElement(geomObj.GraphicsStyleId) as GraphicsStyle;

                if (gs != null)
                {
                    View view = TranslationManager.GetCurrentView3d();
                    // A geometry object is hidden when its graphics style or that style's category
                    // material is hidden in the current 3D view. Categories with a specific fixed
                    // id are also hidden, even when there is no view.
                    if (view is object)
                    {
                        if (gs.IsHidden(view))
                            isHidden = true;

                        if (gs.GraphicsStyleCategory.Material != null)
                        {
                            if (gs.GraphicsStyleCategory.Material.IsHidden(view))
                                isHidden = true;
                        }
                    }
                    if (gs.GraphicsStyleCategory != null)
                    {
                        if (gs.GraphicsStyleCategory.Id.Value == -2001121)
                            isHidden = true;
                    }
                }
            }

            return isHidden;
        }

        // Retrieve geometry data from GeometryElement.
        private int RetrieveGeometryfromGeomElement(Element elem, GeometryElement geomElem, ref List<GTCRvtGeom> geoms)
        {
            // Returns -1 for an empty GeometryElement, 0 as soon as cancellation is seen, and 1
            // after walking every object. Geometry gathered before a cancellation stays in geoms.
            int nObj = geomElem.Count();
            if (nObj == 0)
            {
                return -1;
            }

            foreach (GeometryObject obj in geomElem)
            {

                if (TranslationManager.Configuration.CancellationToken.IsCancellationRequested)
                {
                    return 0;
                }

                if(IsHiddenGeometry(obj)) continue;

                GraphicsStyle gs = elem.Document.GetElement(obj.GraphicsStyleId) as GraphicsStyle;
                if (gs != null)
                {
                    // The same fixed category id that IsHiddenGeometry checks is tested again here
                    // for this geometry's style.
                    if (gs.GraphicsStyleCategory.Id.Value == -2001121) continue;
                }

                // Get Solid
                Autodesk.Revit.DB.Solid solid = obj as Autodesk.Revit.DB.Solid;
                if (null != solid)
                {
                    GTCGeomUtil.RetriveGeometryFromSolid(elem, solid, ref geoms);
                    continue;
                }

                // Get instance
                GeometryInstance geomInstance = obj as GeometryInstance;
                if (geomInstance != null)
                {
                    GeometryElement symbol = geomInstance.GetSymbolGeometry();

                    if (symbol == null) continue;

                    int hashSymbolId = symbol.GetHashCode();

                    // On a cache hit the caller's list is replaced by the cached list, and this
                    // instance's transform is written onto it. Geometry collected for earlier
                    // objects of this element is then no longer in the list that is returned.
                    if (map_symbolid_geoms.ContainsKey(hashSymbolId))
                    {
                        geoms = (List<GTCRvtGeom>)map_symbolid_geoms[hashSymbolId];
                        SaveSymbolDataToGeoms(ref geomInstance, ref geoms);
                    }
                    else
                    {
                        GeometryElement symbolInstance = geomInstance.GetSymbolGeometry();

                        List<GTCRvtGeom> symbolGeoms = new List<GTCRvtGeom>();
                        // Symbol geometry is read in the symbol's own coordinates.
                        // SaveSymbolDataToGeoms then attaches the instance transform so that
                        // exporters can place it.
                        int ret = RetrievGeometryfromGeomSymbol(elem, symbolInstance, ref symbolGeoms);
                        if (ret == -1 || symbolGeoms.Count == 0) continue;

                        SaveSymbolDataToGeoms(ref geomInstance, ref symbolGeoms);
                        geoms.AddRange(symbolGeoms);

                        // The check for cancellation comes after the partial symbol geometry has
                        // been appended, so anything gathered before the cancel is kept.
                        if (ret == 0) return 0;

                    }
                    continue;
                }


                Autodesk.Revit.DB.Document doc = Core.TranslationManager.GetDocument();

                Autodesk.Revit.DB.Mesh mesh = obj as Autodesk.Revit.DB.Mesh;
                if (mesh != null)
                {
                    GTCGeomUtil.RetriveGeometryFromMesh(doc, elem, mesh, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.Face face = obj as Autodesk.Revit.DB.Face;
                if (face != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromFace(doc, elem, face, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.Edge edge = obj as Autodesk.Revit.DB.Edge;
                if (edge != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromEdge(doc, elem, edge, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.PolyLine polyLine = obj as Autodesk.Revit.DB.PolyLine;
                if (polyLine != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromPolyLine(doc, elem, polyLine, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.Line line = obj as Autodesk.Revit.DB.Line;
                if (line != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromLine(doc, elem, line, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.Curve curve = obj as Autodesk.Revit.DB.Curve;
                if (curve != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromCurve(doc, elem, curve, ref geoms);
                    continue;
                }

            } // foreach (GeometryObject obj in geomElem)

            return 1;
        }

        // Retrieve Geometry data From Geometry Symbol.
        private int RetrievGeometryfromGeomSymbol(Element elem, GeometryElement geomSymbol, ref List<GTCRvtGeom> geoms)
        {
            Autodesk.Revit.DB.Document doc = Core.TranslationManager.GetDocument();

            int nObj = geomSymbol.Count();
            if (nObj == 0) return -1;

            foreach (GeometryObject obj in geomSymbol)
            {

                if (TranslationManager.Configuration.CancellationToken.IsCancellationRequested)
                {
                    return 0;
                }

                if(IsHiddenGeometry(obj)) continue;

                // Get Solid
                Autodesk.Revit.DB.Solid solid = obj as Autodesk.Revit.DB.Solid;
                if (null != solid)
                {
                    GTCGeomUtil.RetriveGeometryFromSolid(elem, solid, ref geoms);
                    continue;
                }

                // Get instance
                GeometryInstance geomInstance = obj as GeometryInstance;
                if (geomInstance != null)
                {
                    GeometryElement symbol = geomInstance.GetSymbolGeometry();

                    if (symbol == null) continue;

                    int hashSymbolId = symbol.GetHashCode();

                    if (map_symbolid_geoms.ContainsKey(hashSymbolId))
                    {
                        // On a cache hit the caller's list is replaced by the cached list, the
                        // same way as at the top level, but no transform is attached here.
                        geoms = (List<GTCRvtGeom>)map_symbolid_geoms[hashSymbolId];
                    }

                    else
                    {
                        // Nested instances are read through GetInstanceGeometry, which is already
                        // transformed into place, and recursion appends to the same list. An empty
                        // nested symbol is skipped, and cancellation returns 0 up the chain.
                        GeometryElement symbolInstance = geomInstance.GetInstanceGeometry();
                        int ret = RetrievGeometryfromGeomSymbol(elem, symbolInstance, ref geoms);
                        if (ret == -1) continue;
                        if (ret == 0) return 0;

                    }//else
                    continue;
                }

                Autodesk.Revit.DB.Mesh mesh = obj as Autodesk.Revit.DB.Mesh;
                if (mesh != null)
                {
                    GTCGeomUtil.RetriveGeometryFromMesh(doc, elem, mesh, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.Face face = obj as Autodesk.Revit.DB.Face;
                if (face != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromFace(doc, elem, face, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.Edge edge = obj as Autodesk.Revit.DB.Edge;
                if (edge != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromEdge(doc, elem, edge, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.PolyLine polyLine = obj as Autodesk.Revit.DB.PolyLine;
                if (polyLine != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromPolyLine(doc, elem, polyLine, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.Line line = obj as Autodesk.Revit.DB.Line;
                if (line != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromLine(doc, elem, line, ref geoms);
                    continue;
                }

                Autodesk.Revit.DB.Curve curve = obj as Autodesk.Revit.DB.Curve;
                if (curve != null)
                {
                    GTCGeomUtil.RetrieveGeometryfromCurve(doc, elem, curve, ref geoms);
                    continue;
                }


            } // foreach (GeometryObject obj in geomElem)

            return 1;
        }

        // IFC Separator is using colors..... Set MEP element color in View to default for safety...
        internal void GetColor(String ifcType, ref Element elem, ref GTCRvtGeom geom, ref Color parColor)
        {
            try
            {
                // Only these flow and covering IFC types look at view overrides. Their projection
                // line color is tried first on the element and then on its category.
                if (ifcType == "IfcFlowElement" || ifcType == "IfcFlowSegment" || ifcType == "IfcFlowFitting"
               || ifcType == "IfcCovering" || ifcType == "IfcFlowController" || ifcType == "IfcFlowTerminal")
                {
                    // Retrieving element override color.......
                    OverrideGraphicSettings ogs = TranslationManager.Configuration.SelectedView.GetElementOverrides(elem.Id);
                    if (ogs != null && ogs.ProjectionLineColor.IsValid)
                    {
                        Autodesk.Revit.DB.Color color = ogs.ProjectionLineColor;
                        // Black (0,0,0) counts as no override, so an element deliberately
                        // overridden to black falls through to the category and material colors.
                        if (color.Red != 0 || color.Green != 0 || color.Blue != 0)
                        {
                            parColor = Color.FromArgb(color.Red, color.Green, color.Blue);
                            return;
                        }
                    }

                    // Retrieving category override color.......
                    OverrideGraphicSettings categoryColor = TranslationManager.Configuration.SelectedView.GetCategoryOverrides(elem.Category.Id);
                    if (categoryColor != null && categoryColor.ProjectionLineColor.IsValid)
                    {
                        Autodesk.Revit.DB.Color color = categoryColor.ProjectionLineColor;
                        if (color.Red != 0 || color.Green != 0 || color.Blue != 0)
                        {
                            parColor = Color.FromArgb(color.Red, color.Green, color.Blue);
                            return;
                        }
                    }
                }

                // The color is taken from the first source that applies: the geometry's material,
                // the category material, the geometry's own non-black color, and finally the
                // default for the IFC type from GTCColorManager.
                ElementId id = geom.materialId;

                byte alpha = 255;

                Material material = TranslationManager.GetDocument().GetElement(id) as Material;
                if (material == null || (material.Color.IsValid == false))
                {
                    material = elem.Category.Material;
                    if (material == null || (material.Color.IsValid == false))
                    {
                        if (geom.color != null && (geom.color.Red != 0 || geom.color.Green != 0 || geom.color.Blue != 0))
                        {
                            // GetAlpha is treated as a 0 to 100 transparency percentage. For
                            // example, 40 gives 2.55 times 60 = 153, 0 gives 255, and 100 gives 0.
                            alpha = (byte)Math.Round(2.55 * (100 - geom.GetAlpha()), 0, MidpointRounding.AwayFromZero);
                            parColor = Color.FromArgb(alpha, geom.color.Red, geom.color.Green, geom.color.Blue);
                        }
                        else
                        {
                            float r = 0.0f, g = 0.0f, b = 0.0f, a = 0.0f;
                            GTCColorManager.GetColor(ifcType, ref r, ref g, ref b, ref a);
                            // a is used as a transparency fraction, so an a of 0.25 gives an alpha
                            // of (int)191.25 = 191. The channels are truncated, not rounded.
                            parColor = Color.FromArgb((int)((1 - a) * 255), (int)((r) * 255), (int)((g) * 255), (int)((b) * 255));
                        }
                        return;
                    }

                    //  Revit database stores Transparency inversely to the user interface,
                    //  so a value of 0 is opaque and a value of 100 is fully transparent.
                    //  Default is 100% opaque.

                }

                // material here is either the geometry's material or the category material that
                // was found valid above. For example, a Transparency of 40 gives an alpha of 153.
                alpha = (byte)Math.Round(2.55 * (100 - material.Transparency), 0, MidpointRounding.AwayFromZero);
                parColor = Color.FromArgb(alpha, material.Color.Red, material.Color.Green, material.Color.Blue);
            }
            catch (Exception ex)
            {
                TranslationManager.Logger().LogException(ex.ToString());
            }
        }

        #region STATIC_METHODS

        /// <summary>
        /// Expects a 36-character GUID, a separator, then a hex counter. The last 8 hex digits of
        /// the GUID are XORed with the counter. For example, ...00000010 with counter 00000005
        /// gives ...00000015. Any parse failure is logged and returns new Guid().
        /// </summary>
        public static Guid GetGuidFromUniqueId(string uniqueId)
        {
            try
            {

            Guid typeGuid = new Guid(uniqueId.Substring(0, 36));
            // Substring(37) takes everything after the character at index 36, so a counter of any
            // length is accepted as long as it fits in an int.
            int counter = int.Parse(uniqueId.Substring(37), System.Globalization.NumberStyles.AllowHexSpecifier);

            // Combine the last 8 hex digits of the guid with the counter.
            // Build a new string:

            var hash = int.Parse(uniqueId.Substring(28, 8), System.Globalization.NumberStyles.AllowHexSpecifier) ^ counter;

            // The first 28 characters are kept, and the XOR result is printed as exactly 8
            // lowercase hex digits. A negative hash prints as its two's complement, so the length
            // stays at 36.
            string newGuidString = uniqueId.Substring(0, 28) + hash.ToString("x8");
            Guid newGuid = new Guid(newGuidString);

            return newGuid;

            }catch(Exception ex)
            {
                TranslationManager.Logger().LogException(ex.ToString());

                return new Guid();
            }

        }

        /// <summary>
        /// Compute the Levenshtein distance between the two given words
        /// </summary>
        /// <param name="s">The first word</param>
        /// <param name="t">The second word</param>
        internal static int LevenshteinDistance(string s, string t)
        {
            // Distance counts single-character insertions, deletions and substitutions. For
            // example, kitten and sitting give 3: k to s, e to i, and an added g.
            int sLength = s.Length;
            int tLength = t.Length;

            // The table is allocated before the empty-string shortcuts. An empty input returns the
            // other string's length without filling the table.
            var d = new int[sLength + 1, tLength + 1];

            // Step 1
            if (sLength == 0) return tLength;
            if (tLength == 0) return sLength;

            // Step 2
            for (int i = 0; i <= sLength; i++)
            {
                d[i, 0] = i;
            }

            for (int j = 0; j <= tLength; j++)
            {
                d[0, j] = j;
            }

            // Step 3
            for (int i = 1; i <= sLength; i++)
            {
                //Step 4
                for (int j = 1; j <= tLength; j++)
                {
                    // Step 5
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;

                    // Step 6
                    d[i, j] = Math.Min(
                        Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + cost);
                }
            }
            // Step 7
            return d[sLength, tLength];
        }

        #endregion STATIC_METHODS

        /* @var Element level */
        internal Element GetLevel(Element element, ref bool bPropLevel)
        {
            // Returns null for a null element. bPropLevel reports whether any level parameter was
            // found at all, even when it did not decide the result.
            if (element == null) return null;
            Document doc = TranslationManager.GetDocument();
            Element level = null;

            ElementId levelid = element.LevelId;
            level = doc.GetElement(levelid);

            // The level parameters are tried in this order, and the first one that exists is used,
            // even if its value is empty.
            Parameter level_param = element.get_Parameter(BuiltInParameter.LEVEL_PARAM);

            if (level_param == null) level_param = element.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
            if (level_param == null) level_param = element.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
            if (level_param == null) level_param = element.get_Parameter(BuiltInParameter.FAMILY_HOST_LEVEL_PARAM);
            if (level_param == null) level_param = element.get_Parameter(BuiltInParameter.LEVEL_OF_REFERENCE_ELEVATION);

            // The starting value of 10000 means the first contained name always wins, unless the
            // distance is at least that large.
            int min_dist = 10000;

            if (level_param != null)
            {
                String lvl_str = level_param.AsString();

                // The parameter text must be at least 2 characters long. Every ordered level whose
                // name is contained in it is a candidate, and the one with the smallest edit
                // distance wins. For example, "Level 10" matches both "Level 1" (distance 1) and
                // "Level 10" (distance 0), so "Level 10" is chosen.
                if (lvl_str != null && lvl_str.Length > 1)
                {
                    foreach (Level elem in orderedLevels)
                    {
                        if (lvl_str.Contains(elem.Name))
                        {
                            int temp_dist = LevenshteinDistance(lvl_str, elem.Name);
                            if (temp_dist < min_dist)
                            {
                                level = elem;
                                min_dist = temp_dist;
                            }
                        }
                    }
                }
            }
            bPropLevel = (level_param != null);

            // The parameter's ElementId is used only when neither LevelId nor the name match
            // produced a level.
            if (level == null && level_param != null) level = doc.GetElement(level_param.AsElementId());

            return level;
        }


        /* Using mapper to get ifc type string */
        private string GetTypeByLookup(Element element, String cat_name)
        {
            // The lookup tries the BuiltInCategory string first, then the category's display name
            // with spaces removed, for example "Structural Columns" becoming "StructuralColumns",
            // and then the element's .NET type name. A missing key is logged and the next key is
            // tried.
            if (mapper.ContainsKey(cat_name))
            {
                return mapper[cat_name].Item1;
            }
            string type_str = null;
            if (element.Category != null)
            {
                try
                {
                    if (element.Category.Name != null) type_str = mapper[element.Category.Name.Replace(" ", "")].Item1;
                }
                catch (Exception e)
                {
                    TranslationManager.Logger().LogException($"Category name {element.Category.Name} not found in mapper. Exception: {e}");
                }

                if (type_str == null && element.GetType() != null)
                {
                    try
                    {
                        type_str = mapper[element.GetType().Name.Replace(" ", "")].Item1;
                    }
                    catch (Exception e)
                    {
                        TranslationManager.Logger().LogException($"Type name {element.GetType().Name} not found in mapper. Exception: {e}");
                    }
                }
            }
            return type_str;
        }


        /* @return ifc type string */
        private string GetIfcType(Element element, String cat_name)
        {
            // Falls back to StructuralType only for family instances. Beam, column, footing and
            // brace each have a fixed IFC type, and everything else becomes
            // IfcBuildingElementProxy.
            var type_str = GetTypeByLookup(element, cat_name);
            if(type_str != null)
            {
                return type_str;
            }

            if (element is FamilyInstance toBim)
            {
                // Geometry Translation  e.g. IfcBeam, IfcColumn.
                switch (toBim.StructuralType)
                {
                    case StructuralType.Beam:
                        return "IfcBeam";
                    case StructuralType.Column:
                        return "IfcColumn";
                    case StructuralType.Footing:
                        return "IfcFooting";
                    case StructuralType.Brace:
                        return "IfcMember";
                    default:
                        return "IfcBuildingElementProxy";
                }
            }

            return "IfcBuildingElementProxy";
        }

        internal static string GetFamilyName(Element e)
        {
            // Returns an empty string when the element is null or its type is not an ElementType.
            ElementId typeId = e?.GetTypeId();
            if (typeId == null) return "";
            ElementType et = e.Document.GetElement(typeId) as ElementType;
            return et?.FamilyName ?? "";
        }

        internal static string GetFamilyType(Element e)
        {
            ElementId typeId = e?.GetTypeId();
            if (typeId == null) return "";
            ElementType et = e.Document.GetElement(typeId) as ElementType;
            return et?.Name ?? "";
        }

        
        protected TranslationConfiguration Configuration => TranslationManager.Configuration;

        /// <summary>
        /// Runs synchronously and wraps the result in a completed Task. Any exception from
        /// TranslateDocument becomes -1.
        /// </summary>
        public virtual Task<int> Process()
        {
            int nRet = 0;
            var view3d = TranslationManager.GetCurrentView3d();
            try
            {
                // The initial detail level must be stored before translating, because
                // RetrieveGeometry may change the live view's detail level.
                TranslationManager.InitialViewLod = view3d.DetailLevel;

                currentProgressReporter = Configuration.ProgressReporter;

                nRet = TranslateDocument();
            }
            catch (Exception)
            {
                nRet = -1;
            }
            finally
            {
                // The reporter is cleared, and the view's detail level is restored when it changed
                // and can be modified. A failed restore is logged and does not change the returned
                // value.
                currentProgressReporter = null;
                try
                {
                    if (view3d.DetailLevel != TranslationManager.InitialViewLod && view3d.CanModifyDetailLevel())
                    {
                        view3d.DetailLevel = TranslationManager.InitialViewLod;
                    }
                }
                catch (Exception ex)
                {
                    TranslationManager.Logger().LogException($"Could not revert view back to initial LoD: {ex}");
                }
            }
            return Task.FromResult(nRet);
        }
    }
}
