    using System;
    using Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

    namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.EventHandler
    {
        /// <summary>
        /// One-deep, single-flight holder for an ExternalEvent import request.
        ///
        /// The slot reserves the payload before the event is raised, frees it after
        /// Execute finishes, and refuses while a previous request is still pending,
        /// so a second import is rejected instead of lost.
        /// </summary>
        internal sealed class ImportRequestSlot
        {
            private readonly object _gate = new();
            /// <summary>
            /// Nullable struct: a null value alone means the slot is free, so a request with
            /// default fields still counts as occupied.
            /// </summary>
            private Request? _occupant;

            /// <summary>The request currently reserved or executing, if any.</summary>
            public Request? Current
            {
                get
                {
                    // Read under the lock because TryReserve runs on the caller thread while
                    // Execute reads on Revit's API thread.
                    lock (_gate)
                    {
                        return _occupant;
                    }
                }
            }

            /// <summary>
            /// Reserves the slot for a new request. Returns <c>false</c> while a
            /// previous request is still pending execution or executing.
            /// </summary>
            public bool TryReserve(Request request)
            {
                lock (_gate)
                {
                    // Only one request is held at a time; a second caller gets false instead of
                    // overwriting the first payload.
                    if (_occupant != null)
                    {
                        return false;
                    }

                    _occupant = request;
                    return true;
                }
            }

            /// <summary>Frees the slot after Execute handles (or fails) the request.</summary>
            public void Release()
            {
                lock (_gate)
                {
                    // Releasing an already-empty slot is harmless, so the failed-raise path and
                    // Execute's finally can both call it.
                    _occupant = null;
                }
            }

            internal readonly record struct Request(string LocalPath, bool DeleteSourceFileAfterCompletion, bool IsSkp, string TcProjectId, ImportSource Source = ImportSource.TrimbleConnect);
        }
    }
