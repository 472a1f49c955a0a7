/*
 * Model file record: optional raw Blob bytes, its FileEntry, identifiers, name, type, permission
 * string, nesting level and an old-version flag.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ModelFile
    {
        public byte[] Blob { get; set; }
        public FileEntry File { get; set; }
        public string Id { get; set; }
        public bool? IsOldVersion { get; set; }
        public string Name { get; set; }
        public int NestingLevel { get; set; }
        public string Permission { get; set; }
        public string Type { get; set; }
        public string VersionId { get; set; }
    }
}
