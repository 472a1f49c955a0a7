/*
 * Builds the localized notice and reason strings that are added to an import completion message.
 * Each notice method returns null when there is nothing to report, and WithNotice or WithNotices
 * append only the non-null ones, with a blank line between them. The failure texts split object
 * names into category failures and all other failures, and quote at most five names per list.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation
{
    /// <summary>
    /// User-facing segments appended to import completion messages.
    /// Notices stay neutral: they explain what SolreLio left out or simplified so
    /// some occurrences do not look like unexplained import defects.
    /// </summary>
    internal static class ImportResultMessages
    {
        /// <summary>
        /// Cap on the number of names quoted in one list. Beyond it, NameList adds only the count
        /// of the remaining names.
        /// </summary>
        private const int MaxNamedObjects = 5;

        /// <summary>
        /// Adds one fixed notice for each counter that is above zero, and the counts do not appear
        /// in the text. For example, removedFaces 2 with the other two at 0 gives only the faces
        /// notice, and all three at 0 give null.
        /// </summary>
        public static string? GeometrySimplifiedNotice(int removedFaces, int filledOpenings,
            int curvedWallFallbacks)
        {
            var parts = new List<string>();
            if (removedFaces > 0)
            {
                parts.Add(UiStrings.FacesLeftOutNotice);
            }
            if (filledOpenings > 0)
            {
                parts.Add(UiStrings.OpeningsFilledNotice);
            }
            if (curvedWallFallbacks > 0)
            {
                parts.Add(UiStrings.CurvedWallsStraightNotice);
            }
            return parts.Count == 0 ? null : string.Join(Environment.NewLine + Environment.NewLine, parts);
        }

        /// <summary>
        /// Curved-wall fallbacks are left out of this test, so straightened walls alone return
        /// false.
        /// </summary>
        public static bool GeometryLeftOut(int removedFaces, int filledOpenings) =>
            removedFaces > 0 || filledOpenings > 0;

        /// <summary>
        /// A null notice leaves the message unchanged, so the nullable results of the notice
        /// methods can be passed straight in.
        /// </summary>
        public static string WithNotice(string message, string? notice) =>
            notice == null ? message : message + Environment.NewLine + Environment.NewLine + notice;

        /// <summary>
        /// Folds left to right, so notices appear in argument order and null entries are skipped.
        /// </summary>
        public static string WithNotices(string message, params string?[] notices) =>
            notices.Aggregate(message, WithNotice);

        /// <summary>
        /// The count is passed separately from the category names, so it need not equal the list
        /// length.
        /// </summary>
        public static string? CategoryFallbackNotice(int count, IReadOnlyList<string> categories) =>
            count <= 0 ? null : UiStrings.CategoryFallbackNotice(count, string.Join(", ", categories));

        public static string? RoofFallbackNotice(int count) =>
            count <= 0 ? null : UiStrings.RoofFallbackNotice(count);

        public static string? CurtainWallFallbackNotice(int count) =>
            count <= 0 ? null : UiStrings.CurtainWallFallbackNotice(count);

        public static string? CurtainWallDepthNotice(int count) =>
            count <= 0 ? null : UiStrings.CurtainWallDepthNotice(count);

        /// <summary>
        /// This method and the next two also return null when the import failed, which keeps
        /// simplification notes out of a failure message.
        /// </summary>
        public static string? GeometryDiscardNotice(int count, bool importFailed) =>
            count <= 0 || importFailed ? null : UiStrings.GeometryDiscardNotice(count);

        public static string? WallProfileSimplifiedNotice(int count, bool importFailed) =>
            count <= 0 || importFailed ? null : UiStrings.WallProfileSimplifiedNotice(count);

        public static string? SlantedWallFallbackNotice(int count, bool importFailed) =>
            count <= 0 || importFailed ? null : UiStrings.SlantedWallFallbackNotice(count);

        /// <summary>
        /// Names found in categoryFailedObjects are removed from failedObjects by ordinal match. A
        /// name in both lists is reported only as a category failure. Example: failed {A, B} and
        /// category {B} gives A under "not built" and B under "category not assigned". When both
        /// lists are empty, the generic reason is returned.
        /// </summary>
        public static string FailureReason(IReadOnlyList<string> failedObjects,
            IReadOnlyList<string>? categoryFailedObjects = null)
        {
            var categoryFailed = categoryFailedObjects ?? Array.Empty<string>();
            var categoryFailedSet = new HashSet<string>(categoryFailed, StringComparer.Ordinal);
            var geometryOrUnknown = failedObjects.Where(name => !categoryFailedSet.Contains(name)).ToList();
            var reasons = new List<string>();
            if (geometryOrUnknown.Count > 0)
            {
                reasons.Add(UiStrings.ReasonObjectsNotBuilt(NameList(geometryOrUnknown)));
            }
            if (categoryFailed.Count > 0)
            {
                reasons.Add(UiStrings.ReasonCategoryNotAssigned(NameList(categoryFailed)));
            }
            return reasons.Count == 0 ? UiStrings.ReasonGeneric : string.Join(" ", reasons);
        }

        /// <summary>
        /// Uses the same split as FailureReason, but the first paragraph also states how many names
        /// are left after the split.
        /// </summary>
        public static string IncompleteObjectsNotice(IReadOnlyList<string> failedObjects,
            IReadOnlyList<string>? categoryFailedObjects = null)
        {
            var categoryFailed = categoryFailedObjects ?? Array.Empty<string>();
            var categoryFailedSet = new HashSet<string>(categoryFailed, StringComparer.Ordinal);
            var geometryOrUnknown = failedObjects.Where(name => !categoryFailedSet.Contains(name)).ToList();
            var paragraphs = new List<string>();
            if (geometryOrUnknown.Count > 0)
            {
                paragraphs.Add(UiStrings.IncompleteObjectsNotice(geometryOrUnknown.Count, NameList(geometryOrUnknown)));
            }
            if (categoryFailed.Count > 0)
            {
                paragraphs.Add(UiStrings.ReasonCategoryNotAssigned(NameList(categoryFailed)));
            }
            return paragraphs.Count == 0 ? UiStrings.IncompleteObjectsGenericNotice
                : string.Join(" ", paragraphs);
        }

        public static string? ObjectCounts(int objectTotal, int incomplete, int missing)
        {
            if (incomplete + missing == 0)
            {
                return null;
            }
            // Only missing objects are subtracted, and the result is clamped at 0. Example: total
            // 10, incomplete 2, missing 3 gives complete 7 and the variant with missing.
            var complete = Math.Max(0, objectTotal - missing);
            return missing > 0
                ? UiStrings.ObjectCountsWithMissing(complete, objectTotal, incomplete, missing)
                : UiStrings.ObjectCounts(complete, objectTotal, incomplete);
        }

        public static string WithCounts(string? counts, string paragraph) =>
            counts == null ? paragraph : counts + " " + paragraph;

        /// <summary>
        /// When objectsListed is false, the counts are prefixed to the named-objects paragraph.
        /// When it is true, the counts stand alone, or the generic text is used if the counts are
        /// null.
        /// </summary>
        public static string ObjectsParagraph(string? counts, string namedObjects, string generic,
            bool objectsListed) =>
            !objectsListed ? WithCounts(counts, namedObjects) : counts ?? generic;

        /// <summary>
        /// Quotes up to five names in single quotes. Example: seven names show five, and more = 2
        /// goes to ObjectNamesAndMore, while five or fewer names give only the joined list.
        /// </summary>
        private static string NameList(IReadOnlyList<string> names)
        {
            var shown = string.Join(", ", names.Take(MaxNamedObjects).Select(name => $"'{name}'"));
            var more = names.Count - MaxNamedObjects;
            return more <= 0 ? shown : UiStrings.ObjectNamesAndMore(shown, more);
        }

        public static string? LowMemoryNotice(bool lowMemoryReached) =>
            lowMemoryReached ? UiStrings.LowMemoryNotice : null;
    }
}
