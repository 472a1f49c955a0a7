/*
 * Turns a validated Revit 3D view into TRB bytes and writes them to a file in the requested
 * folder. GenerateTrbAsync first checks the document and view, creates the folder, normalizes the
 * file name and locates a non-empty IFC type mapping file. It then fills a
 * TranslationConfiguration and passes it to GTCTranslator, and Exporter_SolreLio wraps that same
 * translator. Translation runs inside a Revit transaction, which is rolled back on a negative
 * result and committed otherwise. Bytes are read from the exporter only after the commit, and then
 * written to disk.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


using Brimeto.Technology.RevitTrbTranslator.Core;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using Brimeto.Technology.RevitTrbTranslator.Models;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Converters
{
    /// <summary>
    /// Builds TRB data from the active Revit document and selected 3D view.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Revit translator object and transaction lifetimes are managed by Revit APIs.")]
    public sealed class RvtSolreLioConverter : Interfaces.IRvtTrbConverter
    {
        /// <summary>
        /// Used by the mapping file lookup and by both error messages, so all of them name the same
        /// file.
        /// </summary>
        private const string IfcMappingFileName = "IfcTypeMapping.txt";

        /// <summary>
        /// Builds a TRB file from the provided Revit document and selected 3D view and writes it to disk.
        /// </summary>
        /// <param name="app">The UI application providing access to Revit data</param>
        /// <param name="document">The valid Revit document used as source to extract model data</param>
        /// <param name="selectedView">The selected Revit 3D view that will be translated</param>
        /// <param name="outputDirectory">The output directory where the TRB will be saved.</param>
        /// <param name="outputFileName">The output TRB file name.</param>
        /// <returns>The path of the TRB file written to disk.</returns>
        /// <exception cref="FileNotFoundException">Thrown when the IFC type mapping file cannot be found.</exception>
        /// <exception cref="InvalidDataException">Thrown when the IFC type mapping file is empty or unreadable.</exception>
        [SuppressMessage("Major Code Smell", "S3254:Default parameter values should not be passed as arguments", Justification = "Explicit literals are needed for readable TRB settings and these values are intentionally custom.")]
        public async Task<string> GenerateTrbAsync(UIApplication app, Document document, View3D selectedView, string outputDirectory, string outputFileName)
        {
            // Runs before anything touches the disk, so rejected input leaves no folder behind.
            ValidateTranslationInput(document, selectedView);

            // Does nothing if the folder already exists, and creates any missing parent folders.
            Directory.CreateDirectory(outputDirectory);
            // For example, "  C:\tmp\plan " becomes "plan.trb", which is then combined with
            // outputDirectory.
            string normalizedFileName = EnsureTrbFileName(outputFileName);

            var ifcMappingPath = ResolveIfcTypeMappingPath();
            // Null means none of the candidate locations held the file.
            if (ifcMappingPath == null)
            {
                throw BuildMissingMappingFileException();
            }
            var ifcMappingFileInfo = new FileInfo(ifcMappingPath);
            // The file is checked again through FileInfo, and a zero-length file is rejected as
            // unusable.
            if (!ifcMappingFileInfo.Exists || ifcMappingFileInfo.Length == 0)
            {
                throw new InvalidDataException(
                    $"'{IfcMappingFileName}' exists but is empty or unreadable at: {ifcMappingPath}. " +
                    "Rebuild the add-in to refresh copied translator support files.");
            }

            var configuration = new TranslationConfiguration
            {
                Document = document,
                SelectedView = selectedView,
                Application = app.Application,
                LodConfiguration = new LodConfiguration()
            };
            configuration.OwnerInfo = new OwnerInfo 
            {
                TcUserId = string.Empty,
                FirstName = string.Empty,
                LastName = string.Empty
            };
            configuration.OutputPath = outputDirectory;
            configuration.UploadFileName = normalizedFileName;
            // Falls back to "unknown" when the executing assembly reports no version.
            configuration.ApplicationInfo = new ApplicationInfo()
            {
                Name = "Trimble ValnoTec Importer for Revit",
                Version = (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"),
            };
            // These settings keep only describing property sets and leave out ports, port
            // geometry, properties with undefined values, C2Fab spec properties and room
            // translation.
            configuration.PSetInclusionLevel = TranslationPsetLevel.DescribingOnly;
            configuration.Setting_C2Fab_ExportSpecProperties = false;
            configuration.Setting_PublishPropertiesWithUndefinedValue = false;
            configuration.Setting_PublishPortGeometry = false;
            configuration.Setting_PublishPorts = false;
            configuration.IsRoomTranslation = false;
            configuration.PrintUnprocessedProperty = false;
            
            // The callback is empty, so progress reports are discarded.
            configuration.ProgressReporter = new TrbTranslatorProgressReporter(p => { });

            var ifcMapper = new IfcTypeMapper(ifcMappingPath);
            var solreLioTranslator = new GTCTranslator(configuration, ifcMapper);
            // The exporter wraps the same translator instance, so GetByteRepresentation must be
            // called only after Process has run.
            var exporter = new Exporter_SolreLio(solreLioTranslator);

            // Process runs while this transaction is open, and the using declaration disposes the
            // transaction on every exit, including an exception thrown by Process.
            using var transaction = new Transaction(document, Domain.Localization.UiStrings.TransactionPublishSolreLioConversion);
            transaction.Start();

            // ConfigureAwait(true) resumes on the calling context, so RollBack and Commit run on
            // the thread Revit API calls require.
            var translationResult = await solreLioTranslator.Process().ConfigureAwait(true);
            // Only negative results count as failure, so zero and positive values both lead to a
            // commit.
            if (translationResult < 0)
            {
                transaction.RollBack();
                throw new InvalidOperationException("TRB translation did not produce a valid result.");
            }

            // The commit happens before the bytes are read, so the empty-data exception below
            // leaves the committed transaction in place.
            transaction.Commit();

            var trbBytes = exporter.GetByteRepresentation();
            if (trbBytes == null || trbBytes.Length == 0)
            {
                throw new InvalidOperationException("TRB translation returned no data.");
            }

            var outputPath = Path.Combine(outputDirectory, normalizedFileName);
          
            // No Revit calls follow, so resuming off the captured context is fine here; an
            // existing file at this path is overwritten.
            await File.WriteAllBytesAsync(outputPath, trbBytes).ConfigureAwait(false);
            return outputPath;
        }

        /// <summary>
        /// Rejects a null, stale or template view, a null or stale document, and a view whose
        /// owning document differs from the given one.
        /// </summary>
        private static void ValidateTranslationInput(Document document, View3D selectedView)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(selectedView);

            if (!document.IsValidObject)
            {
                throw new InvalidOperationException("Active document is no longer valid.");
            }

            if (!selectedView.IsValidObject)
            {
                throw new InvalidOperationException("Selected 3D view is no longer valid.");
            }

            if (selectedView.IsTemplate)
            {
                throw new InvalidOperationException("Publish requires a non-template 3D view.");
            }

            var viewDocument = selectedView.Document;
            if (viewDocument == null || !viewDocument.IsValidObject)
            {
                throw new InvalidOperationException("Selected 3D view is not attached to a valid document.");
            }

            // A view taken from another open document fails here, and both titles are put in the
            // message to tell them apart.
            if (!viewDocument.Equals(document))
            {
                throw new InvalidOperationException($"Selected view belongs to a different document. ViewDoc='{viewDocument.Title}', ActiveDoc='{document.Title}'.");
            }
        }

        /// <summary>
        /// Candidates are tried in order: the assembly folder, the application base folder, then
        /// the Data\Connect subfolder of each. The first existing file wins, entries that could not
        /// be built are skipped, and null is returned when none exists.
        /// </summary>
        private static string? ResolveIfcTypeMappingPath()
        {
            var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var baseDirectory = AppContext.BaseDirectory;

            string?[] candidates =
            {
                assemblyDirectory == null ? null : Path.Combine(assemblyDirectory, IfcMappingFileName),
                string.IsNullOrWhiteSpace(baseDirectory) ? null : Path.Combine(baseDirectory, IfcMappingFileName),
                assemblyDirectory == null ? null : Path.Combine(assemblyDirectory, "Data", "Connect", IfcMappingFileName),
                string.IsNullOrWhiteSpace(baseDirectory) ? null : Path.Combine(baseDirectory, "Data", "Connect", IfcMappingFileName),
            };

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// The message lists only the two root-level paths, not the Data\Connect ones, and the path
        /// beside the assembly becomes the exception's FileName; "(unknown)" stands in when a
        /// folder cannot be resolved.
        /// </summary>
        private static FileNotFoundException BuildMissingMappingFileException()
        {
            var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "(unknown)";
            var baseDirectory = AppContext.BaseDirectory;
            var expectedAssemblyPath = Path.Combine(assemblyDirectory, IfcMappingFileName);
            var expectedBasePath = string.IsNullOrWhiteSpace(baseDirectory) ? "(unknown)" : Path.Combine(baseDirectory, IfcMappingFileName);

            return new FileNotFoundException(
                $"{IfcMappingFileName} is missing from the add-in output folder. " +
                $"Expected at '{expectedAssemblyPath}' (or '{expectedBasePath}'). " +
                $"Ensure the file is copied by the project build/deploy targets.",
                expectedAssemblyPath);
        }

        /// <summary>
        /// Trimming and Path.GetFileName drop any directory part, so the file always lands in
        /// outputDirectory. The extension check ignores case, so "Model.TRB" stays as it is, while
        /// an empty name becomes ".trb".
        /// </summary>
        private static string EnsureTrbFileName(string fileName)
        {
            var normalized = Path.GetFileName(fileName.Trim());
            if (!normalized.EndsWith(".trb", StringComparison.OrdinalIgnoreCase))
            {
                normalized += ".trb";
            }

            return normalized;
        }
    }
}
