/*
 * Converts a model file into a SolreLio .trb file in the temp folder by driving an external
 * converter through late-bound dynamic calls. ConvertToTempSolreLio calls Convert, which creates a
 * converter instance, starts the conversion, and polls it every 100 ms while watching the
 * cancellation token, then returns a buffer or a classified failure. The converter type is loaded
 * once into a separate AssemblyLoadContext, cached in a static field under a lock, and replaced by
 * a directly referenced type if that load fails. Failures are reported as missing libraries,
 * missing plugin files or a generic failure, judged by the plugin folder next to the executing
 * assembly.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Convertors;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Converters;

public sealed class ValnoTecSolreLioConverter : IValnoTecToSolreLioConverter
{
    /// <summary>
    /// Subfolder of the executing assembly's directory; if it holds no *.dll files, a failed
    /// conversion is reported as missing plugins.
    /// </summary>
    private const string ConverterPluginFolder = "SolreLioConverter.ValnoTec";
    private static readonly object ConverterContextLock = new();
    /// <summary>
    /// Set only after the isolated load fully succeeds and never cleared, so a failed load is
    /// retried on the next call.
    /// </summary>
    private static Type? _isolatedConverterType;

    public SkpConversionResult ConvertToTempSolreLio(
        string skpFilePath,
        CancellationToken cancellationToken = default)
    {
        var attempt = Convert(skpFilePath, cancellationToken);

        if (attempt.Cancelled)
            return SkpConversionResult.Cancel();
        // A successful attempt without a buffer is still reported as a failure, using the
        // attempt's error type and message.
        if (!attempt.Success
            || attempt.Buffer is null)
            return SkpConversionResult.Fail(attempt.ErrorType, attempt.UserMessage);

        // For "C:\m\house.skp" this gives "house_" plus 32 hex digits (the N format has no
        // hyphens) plus ".trb" in the temp folder, so repeated conversions of one file get
        // distinct paths.
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            $"{Path.GetFileNameWithoutExtension(skpFilePath)}_{Guid.NewGuid():N}.trb");

        try
        {
            File.WriteAllBytes(tempPath, attempt.Buffer);
            return SkpConversionResult.Ok(tempPath, isTemporary: true);
        }
        catch (Exception e)
        {
            Log.Error($"Could not write temporary SolreLio file: '{tempPath}'", e);
            // Cleanup runs before the failure is returned, so no partial file is left behind.
            DeletePartialFile(tempPath);
            return SkpConversionResult.Fail(
                "converter_failed",
                UiStrings.ConverterWriteFailure);
        }
    }

    // A truncated .trb must never be left on disk where it could pass off as valid.
    private static void DeletePartialFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warning($"Could not delete the partial SolreLio file '{path}': {e.Message}");
        }
    }

    private static SkpConversionAttempt Convert(
        string skpFilePath,
        CancellationToken cancellationToken)
    {
        // Checked first so a request that is already cancelled skips loading the converter.
        if (cancellationToken.IsCancellationRequested)
            return SkpConversionAttempt.Cancel();

        dynamic converter;
        try
        {
            // CreateConverter handles its own isolated-load errors, so the exceptions caught here
            // come from the fallback construction of the directly referenced type.
            converter = CreateConverter();
        }
        catch (Exception e) when (e
            is FileNotFoundException
            or DllNotFoundException
            or BadImageFormatException
            or TypeInitializationException)
        {
            Log.Error(
                $"SolreLioConverter libraries could not be loaded. Expected converter components under '{ExpectedConverterFolder()}'.",
                e);
            return SkpConversionAttempt.Fail(
                "converter_libraries_missing",
                UiStrings.ConverterLibrariesMissing);
        }

        try
        {
            // A false result skips polling and goes straight to FailedConversion, which decides
            // between missing plugins and a generic failure.
            if (!converter.TryConvertFile(skpFilePath))
            {
                Log.Error($"SolreLioConverter failed to start conversion. File exists: {File.Exists(skpFilePath)}");
                return FailedConversion();
            }

            var cancellationRequested = false;
            var cancellationGraceTicks = 0;
            while (!converter.IsFinished)
            {
                // The flag makes CancelConversion run only once, however long the converter keeps
                // running afterwards.
                if (!cancellationRequested && cancellationToken.IsCancellationRequested)
                {
                    cancellationRequested = true;
                    try
                    {
                        converter.CancelConversion();
                    }
                    catch (Exception e)
                    {
                        Log.Warning($"CancelConversion is not available on this converter; abandoning the wait. {e.Message}");
                        // Returns at once without waiting, since there is no way left to ask the
                        // converter to stop.
                        return SkpConversionAttempt.Cancel();
                    }
                }
                if (cancellationRequested)
                {
                    // The native converter does not promise to stop immediately when asked. Bound the
                    // grace period so a hung conversion cannot stall the caller.
                    const int MaxCancellationGraceTicks = 100; // 10 s at the 100 ms poll interval below
                    // The counter rises once per 100 ms poll after cancellation; on the 101st poll
                    // it exceeds 100, so the wait is abandoned after roughly 10 s.
                    if (++cancellationGraceTicks > MaxCancellationGraceTicks)
                    {
                        Log.Warning("Converter did not stop within 10s of cancellation; abandoning the wait.");
                        return SkpConversionAttempt.Cancel();
                    }
                }
                Thread.Sleep(100);
            }

            // Also catches a cancellation that arrived after the last poll; the finished result is
            // then discarded rather than returned.
            if (cancellationRequested || cancellationToken.IsCancellationRequested)
            {
                Log.Info("ValnoTec conversion cancelled by user.");
                return SkpConversionAttempt.Cancel();
            }

            var result = converter.GetConversionResult();
            if (result.Success)
                return SkpConversionAttempt.Ok(result.Buffer);

            // The cast to object keeps string.Format statically bound instead of resolving it at
            // runtime on a dynamic argument.
            Log.Error(string.Format("ValnoTec conversion failed: {0}", (object)result.ConverterError));

            // Entries are read as key/value pairs whose key holds level, type and detail and whose
            // value is a count; assigning to IEnumerable lets the loop iterate the dynamic value.
            System.Collections.IEnumerable logEntries = result.LogEntries;
            foreach (dynamic logEntry in logEntries)
            {
                Log.Warning(string.Format(
                    "Converter log [{0}][{1}]: {2} - Count: {3}",
                    (object)logEntry.Key.LogLevel,
                    (object)logEntry.Key.LogType,
                    (object)logEntry.Key.DetailInformation,
                    (object)logEntry.Value));
            }

            return FailedConversion();
        }
        catch (Exception e)
        {
            // Any failure during the run, including runtime binding errors from a missing member,
            // ends as FailedConversion.
            Log.Error("ValnoTec to SolreLio conversion error: ", e);
            return FailedConversion();
        }
    }

    // Loads the converter once into an isolated AssemblyLoadContext and reuses its type afterwards.
    // Fall back to the default context on any issue.
    private static dynamic CreateConverter()
    {
        try
        {
            lock (ConverterContextLock)
            {
                if (_isolatedConverterType == null)
                {
                    // If the location is null, the base directory is empty and the paths below
                    // become relative to the current directory.
                    var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                    var context = new ConverterLoadContext(baseDir);
                    var converterAssembly = context.LoadFromAssemblyPath(
                        Path.Combine(baseDir, "Brimeto.Technology.SolreLioConverter.dll"));
                    _isolatedConverterType = converterAssembly.GetType(
                        "Brimeto.Technology.SolreLioConverter.SolreLioConverter", throwOnError: true)!;
                    Log.Info($"SolreLioConverter loaded in isolated context from '{converterAssembly.Location}'.");
                }
            }
            // A new instance is created on every call; only the type is reused.
            return Activator.CreateInstance(_isolatedConverterType)!;
        }
        catch (Exception e)
        {
            Log.Warning($"Isolated converter load failed; falling back to the default load context. {e}");
            // Uses the type the project compiles against, resolved through the default load
            // context.
            return new global::Brimeto.Technology.SolreLioConverter.SolreLioConverter();
        }
    }

    private static SkpConversionAttempt FailedConversion()
    {
        // A converter that fails without the library load ever throwing is commonly just missing its
        // plugin files; name that case specifically instead of the generic failure.
        if (PluginFilesMissing())
        {
            Log.Error($"The ValnoTec converter plugin files are missing. Expected them under '{ExpectedConverterFolder()}'.");
            return SkpConversionAttempt.Fail(
                "converter_plugins_missing",
                UiStrings.ConverterPluginsMissing);
        }
        return SkpConversionAttempt.Fail(
            "converter_failed",
            UiStrings.ConverterGenericFailure);
    }

    // Missing or empty plugin folder means the converter cannot work even if its libraries load.
    private static bool PluginFilesMissing()
    {
        try
        {
            var folder = ExpectedConverterFolder();
            // For example, an existing folder with only .json files counts as missing, just like
            // an absent folder.
            return !Directory.Exists(folder)
                || !Directory.EnumerateFiles(folder, "*.dll").Any();
        }
        catch (Exception)
        {
            // If probing the folder fails, the generic failure is reported instead of the
            // plugins-missing one.
            return false;
        }
    }

    private static string ExpectedConverterFolder()
    {
        var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        return Path.Combine(baseDir, ConverterPluginFolder);
    }

    // Loads SolreLioConverter's own assemblies and native libraries from the add-in folder,
    // while deferring every other assembly to the default context.
    private sealed class ConverterLoadContext(string baseDir) : System.Runtime.Loader.AssemblyLoadContext(
        nameof(ValnoTecSolreLioConverter), isCollectible: false)
    {
        /// <summary>
        /// Matched case-insensitively against the requested simple name; every other assembly
        /// resolves outside this context.
        /// </summary>
        private static readonly string[] IsolatedAssemblies =
        [
            "Brimeto.Technology.SolreLioConverter",
            "SolreLioConverter.Interop.Core",
        ];

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (assemblyName.Name is null
                || !IsolatedAssemblies.Contains(assemblyName.Name, StringComparer.OrdinalIgnoreCase))
                return null; // e.g. Revit APIs: resolve to the default context's already-loaded copy.

            var candidate = Path.Combine(baseDir, assemblyName.Name + ".dll");
            // Returning null lets the runtime fall back to the default context's resolution.
            return File.Exists(candidate) ? LoadFromAssemblyPath(candidate) : null;
        }

        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            // The requested name is joined to the base directory as given, with no extension
            // added; nint.Zero hands the lookup back to the runtime's default probing.
            var candidate = Path.Combine(baseDir, unmanagedDllName);
            return File.Exists(candidate) ? LoadUnmanagedDllFromPath(candidate) : nint.Zero;
        }
    }
}
