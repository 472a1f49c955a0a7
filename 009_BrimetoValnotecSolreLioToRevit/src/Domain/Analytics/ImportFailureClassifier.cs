/*
 * Turns an exception into short telemetry strings: the exception's type name, a throw site made of
 * declaring type and method, a broad failure stage, and an error-type code from ImportErrorType.
 * GetThrowSite and GetFailureStage both rely on FindThrowSiteMethod, which prefers the first stack
 * frame inside the plugin's own namespace and otherwise falls back to the first frame that has a
 * method. MapErrorType walks the exception with its inner and aggregated exceptions through
 * Flatten. It checks the whole chain for a missing family template first, then tests each
 * exception in order against file, data, timeout, Revit and transaction rules. Namespace matching
 * is ordinal, and message matching is ordinal but ignores case.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics
{
    /// <summary>
    /// Classifies import failures into single-word telemetry codes.
    /// </summary>
    public static class ImportFailureClassifier
    {
        /// <summary>
        /// FindThrowSiteMethod compares each frame's declaring type full name against this prefix
        /// with an ordinal StartsWith, so only types in this namespace tree count as plugin frames.
        /// </summary>
        private const string OwnNamespacePrefix = "Brimeto.Valnotec.SolreLioToRevit";
        private const string RevitExceptionNamespace = "Autodesk.Revit.Exceptions";
        private const string ConverterLibrariesPath = "SolreLioConverter.ValnoTec";

        /// <summary>
        /// A null exception yields "None"; otherwise only the short type name, without its
        /// namespace, is returned.
        /// </summary>
        public static string GetExceptionType(Exception? exception) =>
            exception?.GetType().Name ?? "None";

        /// <summary>
        /// Declaring type + method of the plugin frame closest to the throw —
        /// pinpoints which code path failed, never a user path.
        /// </summary>
        public static string GetThrowSite(Exception? exception)
        {
            var site = FindThrowSiteMethod(exception);
            // Example: a plugin frame in method Build of type WallWriter gives "WallWriter.Build";
            // with no exception, or no frame that has a method, the result is "no-stack".
            return site is not null ? $"{site.DeclaringType?.Name}.{site.Name}" : "no-stack";
        }

        /// <summary>
        /// Broad failure phase used by the dashboard. More specific than
        /// <see cref="MapErrorType"/>, but still safe structured telemetry.
        /// </summary>
        public static string GetFailureStage(Exception? exception)
        {
            // The declaring type's full name is matched by substring in the order below, so the
            // first segment found wins; when no frame is found the empty string falls through to
            // "unknown".
            string type = FindThrowSiteMethod(exception)?.DeclaringType?.FullName ?? string.Empty;
            if (type.Contains(".Data.Converters", StringComparison.Ordinal))
                return "conversion";
            if (type.Contains(".Data.SolreLio", StringComparison.Ordinal))
                return "parse";
            if (type.Contains(".Data.Revit", StringComparison.Ordinal))
                return "revit_write";
            if (type.Contains(".Application", StringComparison.Ordinal))
                return "element_processing";
            return "unknown";
        }

        /// <summary>
        /// Maps an exception to a failure class. Returns
        /// <see cref="ImportErrorType.Unknown"/> when there is no exception and
        /// <see cref="ImportErrorType.ConversionFailed"/> when no cause is recognised.
        /// </summary>
        public static string MapErrorType(Exception? exception)
        {
            if (exception is null)
                return ImportErrorType.Unknown;

            // This pass covers the whole chain before the per-exception loop, so a missing
            // template anywhere outranks a file or Revit exception that appears earlier in the
            // chain.
            if (Flatten(exception).Any(ex => ex is FamilyTemplateMissingException))
                return ImportErrorType.TemplateMissing;

            // The first exception in chain order that matches a rule decides the result, and later
            // exceptions are not examined.
            foreach (var ex in Flatten(exception))
            {
                string message   = ex.Message ?? string.Empty;
                string exNamespace = ex.GetType().Namespace ?? string.Empty;

                // A missing file or directory whose message mentions the converter library path,
                // the converter name or Interop.Core is reported as missing converter libraries
                // rather than a plain missing file.
                if (ex is FileNotFoundException or DirectoryNotFoundException)
                    return ReferencesConverterLibraries(message)
                        ? ImportErrorType.ConverterLibrariesMissing
                        : ImportErrorType.FileNotFound;

                if (ex is InvalidDataException)
                    return ImportErrorType.TrbParseFailed;

                if (ex is TimeoutException) return ImportErrorType.Timeout;

                // Any exception whose type namespace starts with the Revit exceptions namespace is
                // classified by its message text alone.
                if (exNamespace.StartsWith(RevitExceptionNamespace, StringComparison.Ordinal))
                    return ClassifyRevitMessage(message);

                // An InvalidOperationException counts only when its message contains both
                // "transaction" and "failed", in any case and in any order.
                if (ex is InvalidOperationException && LooksLikeTransactionFailure(message))
                    return ImportErrorType.RevitOperationFailed;
            }

            return ImportErrorType.ConversionFailed;
        }

        /// <summary>
        /// Distinguishes a locked/read-only document (a user action) from a name
        /// conflict (worth fixing in the product) from a genuine Revit failure.
        /// </summary>
        public static string ClassifyRevitMessage(string message)
        {
            // Lock phrases are tested first, so a message such as "cannot modify name, already in
            // use" is reported as a locked document, not a name conflict.
            if (Contains(message, "read-only") ||
                Contains(message, "modify the document") ||
                Contains(message, "cannot modify") ||
                Contains(message, "temporarily disabled"))
                return ImportErrorType.RevitDocumentLocked;

            // A name conflict needs "name" plus one of the four qualifiers; a message with "name"
            // alone falls through to a general Revit failure.
            if (Contains(message, "name") &&
                (Contains(message, "already") || Contains(message, "in use") ||
                 Contains(message, "duplicate") || Contains(message, "exists")))
                return ImportErrorType.RevitNameConflict;

            return ImportErrorType.RevitOperationFailed;
        }

        private static bool ReferencesConverterLibraries(string message) =>
            Contains(message, ConverterLibrariesPath) ||
            Contains(message, "SolreLioConverter") ||
            Contains(message, "Interop.Core");

        private static bool LooksLikeTransactionFailure(string message) =>
            Contains(message, "transaction") && Contains(message, "failed");

        /// <summary>
        /// Case-insensitive ordinal substring test shared by all message matching in this class.
        /// </summary>
        private static bool Contains(string haystack, string needle) =>
            haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Walks the <see cref="Exception.InnerException"/> chain, expanding
        /// <c>AggregateException</c>s into their inner exceptions.
        /// </summary>
        private static IEnumerable<Exception> Flatten(Exception exception)
        {
            Exception? current = exception;
            while (current is not null)
            {
                // An AggregateException is not yielded itself; its flattened leaf exceptions are
                // yielded in order instead.
                if (current is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.Flatten().InnerExceptions)
                        yield return inner;
                }
                else
                {
                    yield return current;
                }
                current = current.InnerException;
            }
        }

        private static MethodBase? FindThrowSiteMethod(Exception? exception)
        {
            if (exception is null)
                return null;

            // The trace is built from the exception object, so its frames describe where it was
            // thrown and propagated, not the current call.
            var stack = new StackTrace(exception);
            var frames = stack.GetFrames();
            MethodBase? firstFrameMethod = null;

            foreach (var frame in frames)
            {
                var method = frame.GetMethod();
                if (method is null)
                    continue;

                // Remembers the first frame that has a method, which is returned when no frame
                // belongs to the plugin namespace.
                firstFrameMethod ??= method;

                string? ns = method.DeclaringType?.FullName;
                if (ns is not null && ns.StartsWith(OwnNamespacePrefix, StringComparison.Ordinal))
                    return method;
            }

            return firstFrameMethod;
        }
    }
}
