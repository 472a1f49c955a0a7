/*
 * Checks RevitIfcGuid-to-element-id lookups in RevitDocIfcGuidRevitIDCache in both directions, per
 * document. A document is registered with AddDocument before Add records a pair for it. The
 * lookups are keyed by the document's Guid from StoredProjectInfo.GetDocumentGuid, not by the
 * Document object. Clear on one document leaves the pairs of other documents in place.
 */
using System;
using Autodesk.Revit.DB;
using WelleVia.Utils.Revit;
using Xunit;

namespace Brimeto.Tests.Utils
{
    public class RevitDocIfcGuidRevitIDCacheTests
    {
        private static readonly Guid WallGuid = Guid.Parse("3f2504e0-4f89-11d3-9a0c-0305e82c3301");

        [Fact]
        public void Finds_an_element_by_its_ifc_guid_and_the_ifc_guid_by_the_element()
        {
            var document = new Document();
            Element wall = document.Add(new Element { Name = "Wall 1" });
            var cache = new RevitDocIfcGuidRevitIDCache();

            cache.AddDocument(document);
            cache.Add(document, WallGuid, wall.Id.Value);

            // The guid is read with createIfMissing false, and the lookups succeeding show that
            // one already exists for the document by this point.
            Guid documentGuid = StoredProjectInfo.GetDocumentGuid(document, createIfMissing: false);
            // FindIFCGuid returns the IFC guid as text, and FindRuntimeID takes that same text
            // back to the element id.
            Assert.Equal("0$9GJWJuaHqveC0mNeB3C1", cache.FindIFCGuid(documentGuid, wall.Id.Value));
            Assert.Equal(wall.Id.Value, cache.FindRuntimeID(documentGuid, "0$9GJWJuaHqveC0mNeB3C1"));
        }

        [Fact]
        public void Clearing_one_document_keeps_the_other_documents_mappings()
        {
            var first = new Document();
            var second = new Document();
            Element firstWall = first.Add(new Element());
            Element secondWall = second.Add(new Element());
            var cache = new RevitDocIfcGuidRevitIDCache();
            cache.AddDocument(first);
            cache.AddDocument(second);
            // Both documents map the same IFC guid, so the only thing that keeps the pairs apart
            // is the document they belong to.
            cache.Add(first, WallGuid, firstWall.Id.Value);
            cache.Add(second, WallGuid, secondWall.Id.Value);

            cache.Clear(first);

            // Once the first document is cleared, a lookup for its element gives an empty string
            // rather than null.
            Assert.Equal(string.Empty, cache.FindIFCGuid(StoredProjectInfo.GetDocumentGuid(first, false), firstWall.Id.Value));
            Assert.Equal(secondWall.Id.Value, cache.FindRuntimeID(StoredProjectInfo.GetDocumentGuid(second, false), IfcGuid.Format(WallGuid)));
        }
    }
}
