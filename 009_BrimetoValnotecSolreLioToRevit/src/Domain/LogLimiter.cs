using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain;

/// <summary>
/// Bounds how many times one KIND of warning may be written.
///
/// Per-entity warnings can repeat once per element, so the same information
/// is written a limited number of times and the counts reported in a summary.
///
/// Two rules keep this safe to use for diagnosis rather than just for size:
///   - messages are grouped by their NORMALISED text, which strips
///     numbers, GUIDs and quoted values, so "'IfcSystemFurnitureElement'
///     unsupported (id 12)" and "... (id 13)" are one kind;
///   - the FIRST occurrences of every kind are always kept, so the log still
///     shows each distinct problem at least once.
///
/// Thread-safe: one instance may be shared by several threads.
/// </summary>
internal sealed class LogLimiter
{
    /// <summary>Default number of lines kept per message kind.</summary>
    public const int DefaultMaxPerTemplate = 20;

    /// <summary>Cap on distinct message kinds, so a pathological /
    /// per-iteration-unique message cannot grow the table without bound.</summary>
    internal const int MaxTemplates = 2000;

    /// <summary>Longest normalised template kept as a dictionary key
    /// (first 160 chars), bounding memory regardless of message length.</summary>
    private const int MaxTemplateLength = 160;

    /// <summary>
    /// Mutable holder so the count can be bumped with Interlocked through a shared reference held
    /// in the dictionary.
    /// </summary>
    private sealed class Counter
    {
        public int Seen;
    }

    /// <summary>
    /// Ordinal keys: normalised templates differing only in case or culture rules stay distinct
    /// kinds.
    /// </summary>
    private readonly ConcurrentDictionary<string, Counter> _templates =
        new ConcurrentDictionary<string, Counter>(StringComparer.Ordinal);

    private int _suppressed;

    /// <summary>
    /// Lines allowed per message kind.
    /// </summary>
    public int MaxPerTemplate { get; }

    public LogLimiter(int maxPerTemplate = DefaultMaxPerTemplate)
    {
        MaxPerTemplate = maxPerTemplate;
    }

    /// <summary>Lines withheld because their kind exceeded <see cref="MaxPerTemplate"/>.</summary>
    public int SuppressedCount => Volatile.Read(ref _suppressed);

    /// <summary>
    /// True when the message should be written. Every false return is counted
    /// in <see cref="SuppressedCount"/>.
    /// </summary>
    public bool Allow(string message)
    {
        // Two messages differing only in numbers, GUIDs or quoted text land on the same key and
        // share one counter.
        var key = Normalize(message);
        if (!_templates.TryGetValue(key, out var counter))
        {
            // The count check and the add are not atomic, so under contention the table can end
            // slightly above MaxTemplates; only the growth rate is bounded.
            if (_templates.Count >= MaxTemplates)
                return true; // table full: keep logging rather than silently drop new kinds

            // GetOrAdd rather than Add: two threads racing on a new kind both get the same
            // Counter, so neither increment is lost.
            counter = _templates.GetOrAdd(key, _ => new Counter());
        }

        // Increment-then-compare lets exactly MaxPerTemplate callers through; with the default 20,
        // the 21st occurrence is the first suppressed.
        if (Interlocked.Increment(ref counter.Seen) <= MaxPerTemplate)
            return true;

        Interlocked.Increment(ref _suppressed);
        return false;
    }

    /// <summary>
    /// One line describing what the bound cost, or null when nothing was
    /// suppressed. <paramref name="maxKinds"/> keeps the line short on runs that
    /// hit the cap.
    /// </summary>
    public string Describe(int maxKinds = 3)
    {
        var suppressed = SuppressedCount;
        if (suppressed == 0)
            return null;

        // Seen keeps counting past the limit, so Seen minus MaxPerTemplate is the number dropped
        // for that kind, e.g. 35 seen gives x15.
        var kinds = _templates
            .Select(pair => (Text: pair.Key, Lost: Volatile.Read(ref pair.Value.Seen) - MaxPerTemplate))
            .Where(item => item.Lost > 0)
            .OrderByDescending(item => item.Lost)
            .ThenBy(item => item.Text, StringComparer.Ordinal)
            .Take(maxKinds)
            .Select(item => "\"" + item.Text + "\" x" + item.Lost.ToString(CultureInfo.InvariantCulture));

        return suppressed.ToString(CultureInfo.InvariantCulture) +
               " repeated warning line(s) were left out after the first " +
               MaxPerTemplate.ToString(CultureInfo.InvariantCulture) +
               " of each kind; most repeated: " + string.Join("; ", kinds);
    }

    /// <summary>
    /// Collapses a message to its kind: quoted text, numbers and GUIDs - every
    /// per-element detail - become fixed placeholders, so all occurrences of
    /// one warning share a key while distinct warnings stay distinct.
    /// </summary>
    internal static string Normalize(string message)
    {
        // Quotes are replaced before numbers so a quoted id such as '12' becomes '?' instead of
        // '#'; the GUID pass precedes numbers for the same reason, since its digit runs would
        // otherwise turn into '#'.
        var normalized = s_quoted.Replace(message, "'?'");
        normalized = s_guid.Replace(normalized, "?");
        normalized = s_number.Replace(normalized, "#");
        normalized = s_whitespace.Replace(normalized, " ").Trim();

        return normalized.Length <= MaxTemplateLength
            ? normalized
            : normalized.Substring(0, MaxTemplateLength);
    }

    private static readonly Regex s_quoted = new Regex(@"'[^'\r\n]*'|""[^""\r\n]*""", RegexOptions.Compiled);
    private static readonly Regex s_guid = new Regex(
        @"\b[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Accepts both '.' and ',' separators, so "1,234.5" and "3,5" each collapse to a single '#'.
    /// </summary>
    private static readonly Regex s_number = new Regex(@"-?\d+(?:[.,]\d+)*", RegexOptions.Compiled);
    private static readonly Regex s_whitespace = new Regex(@"\s+", RegexOptions.Compiled);
}
