using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics
{
    /// <summary>
    /// Redacts customer-identifying fragments from free text before it leaves the process as
    /// analytics. Pure Domain: the caller supplies the names it knows are in play, so nothing
    /// here reaches for a Revit document or a ValnoTec model.
    /// </summary>
    /// <remarks>
    /// The scrub must leave the diagnostic text readable enough to triage, and remove only what
    /// identifies a *customer*: a project on disk, a model file, a family, type or layer name
    /// typed into the model.
    /// </remarks>
    public static class AnalyticsTextScrubber
    {
        /// <summary>
        /// What a redacted fragment is replaced with: visibly scrubbed rather than silently
        /// emptied, so a reader of the analytics can see *that* something was removed and why text
        /// is less rich than the log it is derived from.
        /// </summary>
        public const string Redacted = "<redacted>";

        private const string Boundary = "\\p{L}\\p{N}";

        // Quotes only count when they are not inside a word, so an apostrophe between letters
        // does not end a single-quoted span.
        private static readonly Regex QuotedSpan = new Regex(
            "(?<![" + Boundary + "])(?:"
            + "'(?:[^'\\r\\n]|(?<=[" + Boundary + "])'(?=[" + Boundary + "]))*'"
            + "|\"[^\"\\r\\n]*\""
            + "|\u2018(?:[^\u2019\\r\\n]|(?<=[" + Boundary + "])\u2019(?=[" + Boundary + "]))*\u2019"
            + "|\u201C[^\u201D\\r\\n]*\u201D"
            + ")(?![" + Boundary + "])",
            RegexOptions.Compiled);

        private static readonly Regex FilePath = new Regex(
            @"(?:[A-Za-z]:[\\/]|\\\\)[^\r\n'""<>|]*",
            RegexOptions.Compiled);

        private static readonly Regex ModelFileName = new Regex(
            @"[^\s'""<>|\\/]+\.(?:skp|trb|rvt|rfa|rte|rft|ifc|dwg|dxf|3ds|obj|fbx)\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // `key = value` / `key: value` runs of characters the caller does not want to print —
        // a="…", type: …, layer=…, name=…. The quoted span covers most spellings; this covers
        // the unquoted forms that loggers and ValnoTec attribute dumps use.
        private static readonly Regex NamedValue = new Regex(
            @"\b(name|entity|family|type|layer|material|project|file|object)(\s*[=:]\s*)([^,;)\r\n]+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns <paramref name="text"/> with every occurrence of each non-empty
        /// <paramref name="knownNames"/> replaced by <see cref="Redacted"/>, then with the
        /// generic shapes a customer identifier takes (file path, model file name, quoted
        /// span, named value).
        /// </summary>
        /// <remarks>
        /// Known names run first and longest-first so that, say, a specific family name that
        /// contains a generic word is still removed wholly rather than partially. A named value
        /// that is already redacted or starts with a plain number is kept. A null or empty
        /// <paramref name="text"/> is returned unchanged: text-less analytics is normal.
        /// </remarks>
        public static string Scrub(string? text, params string[] knownNames)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            var scrubbed = text;

            foreach (var name in knownNames.Where(n => !string.IsNullOrWhiteSpace(n)).OrderByDescending(n => n.Length))
            {
                // Replacing longest names first stops a shorter name from breaking a longer one
                // that contains it before the longer one is matched.
                scrubbed = scrubbed.Replace(name, Redacted, StringComparison.OrdinalIgnoreCase);
            }

            // Paths go before file names and quoted spans so that a whole path collapses into a
            // single marker instead of several pieces.
            scrubbed = FilePath.Replace(scrubbed, Redacted);
            scrubbed = ModelFileName.Replace(scrubbed, Redacted);
            // Quoted spans run after the path pass, so a quoted path is already a marker and the
            // quotes around it are then redacted as a span.
            scrubbed = QuotedSpan.Replace(scrubbed, Redacted);
            // The key and separator are kept so the text stays readable: "layer=Walls" becomes
            // "layer=<redacted>".
            scrubbed = NamedValue.Replace(scrubbed, m => KeepsValue(m.Groups[3].Value)
                ? m.Value
                : m.Groups[1].Value + m.Groups[2].Value + Redacted);

            return scrubbed;
        }

        private static bool KeepsValue(string value)
        {
            var trimmed = value.TrimStart();
            // Only the first word is tested, so "type: 12 doors" is kept and "type: Door 12" is
            // redacted.
            var firstWord = trimmed.Split(' ', 2, StringSplitOptions.None)[0];
            return string.Equals(trimmed.TrimEnd(), Redacted, StringComparison.Ordinal)
                || (firstWord.Length > 0 && IsPlainNumber(firstWord));
        }

        private static bool IsPlainNumber(string value) =>
            value.All(c => char.IsDigit(c) || c == '.' || c == '-');
    }
}
