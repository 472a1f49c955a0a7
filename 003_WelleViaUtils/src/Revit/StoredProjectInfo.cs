using Autodesk.Revit.DB;
using System;
using System.Runtime.CompilerServices;

namespace WelleVia.Utils.Revit
{
    /// <summary>
    /// A GUID that identifies a document for as long as the document object lives, so caches
    /// can be kept per document.
    /// </summary>
    public class StoredProjectInfo
    {
        private static readonly ConditionalWeakTable<Document, object> documentGuids = new ConditionalWeakTable<Document, object>();

        public Document Document { get; private set; }

        /// <summary>
        /// Guid.Empty when the document has none and createIfMissing is false.
        /// </summary>
        public static Guid GetDocumentGuid(Document document, bool createIfMissing)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            if (documentGuids.TryGetValue(document, out object stored))
            {
                return (Guid)stored;
            }
            if (!createIfMissing)
            {
                return Guid.Empty;
            }
            Guid guid = Guid.NewGuid();
            documentGuids.Add(document, guid);
            return guid;
        }

        public void SetDocument(Document document)
        {
            Document = document;
        }
    }
}
