using System.Security.Cryptography;
using System.Text;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics
{
    /// <summary>
    /// Aggregates per-entity failures for a single import and decides which of them
    /// are sent as <c>import_entity_failed</c> events.
    ///
    /// Known names are scrubbed from the failure message and the breadcrumbs; the
    /// failure <c>fingerprint</c> is a hash of structural fields only.
    /// </summary>
    public class ImportErrorReporter
    {
        /// <summary>
        /// At most 25 entity events per import; failures past the cap still count toward totals,
        /// per-kind and fingerprint counts.
        /// </summary>
        private const int MaxEntityEvents = 25;
        private const int MaxMessageLength = 300;
        private const int TopFingerprintCount = 5;
        /// <summary>
        /// Keeps the last 8 useful log lines; five times that many are read so enough remain after
        /// noise is filtered out.
        /// </summary>
        private const int BreadcrumbCount = 8;
        private const int BreadcrumbMaxLength = 160;

        // Routine audit lines appear after the failure and would bury the signal.
        private static readonly string[] AuditPrefixes =
        {
            "[HOST]", "[WALL]", "[WALL-FALLBACK]", "[CURVED-WALL]", "[CURTAIN]", "[AUDIT]",
            "[SETTINGS]", "[ROOT]", "[CUT]", "[FLOOR-TYPE]", "[WALL-TYPE]", "[SILL]",
            "[GEOMETRY-DISCARD]", "[ROOF]", "[FLOOR-THICKNESS]"
        };

        private readonly IAnalyticsService _analytics;
        private readonly ImportSource _source;
        private readonly HashedProjectId? _tcProjectId;
        private readonly string _importId;
        private readonly string[] _sensitiveNames;

        /// <summary>
        /// Counts emitted events only, unlike the failure total, which counts every recorded
        /// failure.
        /// </summary>
        private int _emitted;
        private int _failedTotal;
        private readonly Dictionary<string, int> _byKind = new();
        private readonly Dictionary<string, int> _succeededByKind = new();
        private readonly Dictionary<string, int> _byFingerprint = new();
        /// <summary>
        /// Fingerprints already sent; a repeated shape is counted but never sent again.
        /// </summary>
        private readonly HashSet<string> _emittedFingerprints = new();

        public ImportErrorReporter(
            IAnalyticsService analytics,
            ImportSource source,
            HashedProjectId? tcProjectId,
            string importId,
            IEnumerable<string>? sensitiveNames = null)
        {
            _analytics = analytics;
            _source = source;
            _tcProjectId = tcProjectId;
            _importId = importId;
            // Blank names are dropped so that scrubbing never matches an empty or whitespace-only
            // string.
            _sensitiveNames = sensitiveNames?.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n).ToArray()
                              ?? Array.Empty<string>();
        }

        /// <summary>Total failed entities, including those past the event cap.</summary>
        public int FailedCount => _failedTotal;

        /// <summary>
        /// Records a per-object creation failure: feeds the host-import diagnostics
        /// with the object's canonical name and emits the entity-failure event.
        /// </summary>
        public void RecordEntityFailure(long objectId, string entityKind, string ifcClass,
                                        string entityName, System.Exception? exception,
                                        string? messageOverride, int pass)
        {
            // Diagnostics may be absent, so both calls are skipped when there is no current
            // instance.
            ImportDiagnostics.Current?.RecordMissingObject(objectId, entityName);
            RecordEntityFailure(entityKind, ifcClass, entityName, exception, messageOverride, pass);
        }

        /// <summary>
        /// Records a failed entity. Repeated occurrences of an already-reported
        /// failure shape are counted but not re-emitted.
        /// </summary>
        public void RecordEntityFailure(string entityKind,
                                        string ifcClass,
                                        string entityName,
                                        System.Exception? exception,
                                        string? messageOverride,
                                        int pass)
        {
            _failedTotal++;
            ImportDiagnostics.Current?.RecordFailedObject(entityName);
            if (exception is CategoryAssignmentException)
                ImportDiagnostics.Current?.RecordCategoryFailedObject(entityName);

            // Taken after the increment, so only the very first failure of the import is flagged,
            // even if it is not emitted.
            bool isFirst      = _failedTotal == 1;
            string exType     = ImportFailureClassifier.GetExceptionType(exception);
            // The exception message wins over the override; the override is used only when no
            // exception was given.
            string rawMessage = exception?.Message ?? messageOverride ?? "Unknown error";
            string message = Truncate(AnalyticsTextScrubber.Scrub(rawMessage, KnownNames(entityName)), MaxMessageLength);
            string throwSite  = ImportFailureClassifier.GetThrowSite(exception);
            // The fingerprint leaves out the message and entity name, so failures that differ only
            // in user content share one shape.
            string fingerprint = BuildFingerprint(exType, throwSite, entityKind, ifcClass);

            _byKind[entityKind] = _byKind.GetValueOrDefault(entityKind) + 1;
            // Counted before the de-duplication check, so the top fingerprints reflect every
            // occurrence, not just emitted ones.
            _byFingerprint[fingerprint] = _byFingerprint.GetValueOrDefault(fingerprint) + 1;

            // One event per failure shape — "1,000 walls, same failure" is one data point.
            if (!_emittedFingerprints.Add(fingerprint) || _emitted >= MaxEntityEvents)
                return;
            // A fingerprint that arrives once the cap is reached is still added to the emitted set
            // and will never be sent later.
            _emitted++;

            string[] knownNames = KnownNames(entityName);
            var breadcrumbs = CollectBreadcrumbs(knownNames);

            _analytics?.TrackImportEntityFailed(new ImportEntityFailure(
                ImportId: _importId,
                Source: _source,
                TcProjectId: _tcProjectId,
                EntityKind: entityKind,
                IfcClass: ifcClass,
                ExceptionType: exType,
                ErrorMessage: message,
                ErrorFingerprint: fingerprint,
                EntityName: entityName,
                Pass: pass,
                IsFirstFailure: isFirst,
                RecentLog: breadcrumbs,
                ThrowSite: throwSite));
        }

        private string[] KnownNames(string entityName) =>
            _sensitiveNames.Append(entityName).ToArray();

        /// <summary>
        /// Log lines that explain what happened before the failure, scrubbed of
        /// names and paths, with timestamps and routine audit lines removed.
        /// </summary>
        private static IReadOnlyList<string> CollectBreadcrumbs(string[] knownNames) =>
            Log.GetRecentBreadcrumbs(BreadcrumbCount * 5)
               .Select(StripTimestamp)
               .Where(line => !IsNoise(line))
               .TakeLast(BreadcrumbCount)
               .Select(line => Truncate(AnalyticsTextScrubber.Scrub(line, knownNames), BreadcrumbMaxLength))
               .ToList();

        /// <summary>
        /// Matches from the first ": ", so a line without a level prefix is tested as a whole.
        /// </summary>
        internal static bool IsNoise(string line)
        {
            // Message text is everything after "LEVEL: ".
            int sep = line.IndexOf(": ", StringComparison.Ordinal);
            string content = sep >= 0 ? line.Substring(sep + 2) : line;

            if (AuditPrefixes.Any(prefix => content.StartsWith(prefix, StringComparison.Ordinal)))
                return true;

            // Drawing-style labels, scraps of geometry and dimensions say nothing
            // useful about why an entity failed.
            return content.Count(char.IsLetterOrDigit) < 3;
        }

        /// <summary>
        /// Log lines arrive as "2026-07-19 10:52:20.554 | LEVEL: message". The
        /// timestamp is internal to this machine and adds nothing but size.
        /// </summary>
        private static string StripTimestamp(string line) =>
            line.Length > 24 && line[4] == '-' && line[10] == ' '
                ? line.Substring(24).TrimStart()
                : line.Trim();

        /// <summary>Records an entity created without incident, per family.</summary>
        public void RecordEntitySuccess(string entityKind)
            => _succeededByKind[entityKind] = _succeededByKind.GetValueOrDefault(entityKind) + 1;

        /// <summary>
        /// Returns copies, so callers cannot change the reporter's counts and later failures do not
        /// change a returned snapshot.
        /// </summary>
        public IReadOnlyDictionary<string, int> FailedByKind => new Dictionary<string, int>(_byKind);
        public IReadOnlyDictionary<string, int> SucceededByKind => new Dictionary<string, int>(_succeededByKind);

        /// <summary>
        /// Ties in count come out in dictionary order, which is not guaranteed to be stable.
        /// </summary>
        public IReadOnlyList<FingerprintCount> TopFingerprints() =>
            _byFingerprint.OrderByDescending(p => p.Value)
                          .Take(TopFingerprintCount)
                          .Select(p => new FingerprintCount(p.Key, p.Value))
                          .ToList();

        private static string Truncate(string value, int max) =>
            value.Length > max ? value[..max] : value;

        /// <summary>
        /// Stable, non-reversible shape hash. Contains no user content and no paths.
        /// </summary>
        private static string BuildFingerprint(string exceptionType, string throwSite,
                                               string entityKind, string ifcClass)
        {
            string raw = $"{exceptionType}|{throwSite}|{entityKind}|{ifcClass}";
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            // Keeps only the first 8 bytes of the hash, giving a 16-character lowercase hex
            // string.
            return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        }
    }
}
