using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Application
{
    // Wraps an element load in an ObjectLoadScope for import diagnostics.

    internal static class ElementLoad
    {
        /// <summary>
        /// Runs an element load inside an ObjectLoadScope and records the outcome:
        /// a failed object with geometry is recorded as incomplete, one without
        /// geometry as missing, and the elements created under it are recorded.
        /// The worse status is merged into <paramref name="status"/>.
        /// </summary>
        /// <param name="objectId">ValnoTec object id.</param>
        /// <param name="elementName">Display name used for the diagnostics record.</param>
        /// <param name="status">Accumulated import status.</param>
        /// <param name="load">The load to run.</param>
        public static void Run(long objectId, string elementName, ref Status status, ElementLoadAction load)
        {
            // The scope is disposed on both normal return and rethrow, after Classify has read it.
            using var scope = new ObjectLoadScope(objectId);
            // Each load starts from Succeeded and reports its own status. The caller's accumulated
            // status is not passed in.
            Status attempt = Status.Succeeded;
            try
            {
                load(ref attempt);
            }
            catch
            {
                // A thrown load is classified as failed before rethrowing, and the caller's status
                // is left unchanged.
                Classify(scope, elementName, failed: true);
                throw;
            }

            Classify(scope, elementName,
                failed: attempt == Status.ErrorOccurred);
            // This relies on Status ordering, where a higher value is worse. The merge only ever
            // keeps or worsens the accumulated status.
            if (attempt > status) status = attempt;
        }

        /// <summary>
        /// Records the object's geometry and, on failure, whether it was incomplete
        /// or missing, together with the elements created for it.
        /// </summary>
        /// <param name="scope">The object's load scope.</param>
        /// <param name="elementName">Display name used for the diagnostics record.</param>
        /// <param name="failed">Whether the load failed.</param>
        static void Classify(ObjectLoadScope scope, string elementName, bool failed)
        {
            // With no current diagnostics, every record call is skipped through the
            // null-conditional, and classification becomes a no-op.
            ImportDiagnostics d = ImportDiagnostics.Current;
            // Geometry is recorded whether or not the load failed.
            if (scope.HasGeometry) d?.RecordObjectGeometry(scope.ObjectId);
            if (!failed) return;
            // A failure with geometry counts as incomplete, and one without geometry counts as
            // missing. The two are mutually exclusive.
            if (scope.HasGeometry) d?.RecordIncompleteObject(scope.ObjectId, elementName);
            else d?.RecordMissingObject(scope.ObjectId, elementName);
            // Created element ids are recorded only for failed objects.
            d?.RecordObjectElements(scope.ObjectId, scope.ElementIds);
        }
    }
}
