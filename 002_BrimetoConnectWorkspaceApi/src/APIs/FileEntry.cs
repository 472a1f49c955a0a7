/*
 * Full file record with creator, modifier, deleter and checkout users, parent reference, runtime
 * identifiers, revision, size, status, thumbnail URLs and version id; ModelFile.File holds one.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class FileEntry
    {
        public User CheckedOutBy { get; set; }
        public string CheckedOutOn { get; set; }
        public User CreatedBy { get; set; }
        public string CreatedOn { get; set; }
        public User DeletedBy { get; set; }
        public string Hash { get; set; }
        public bool? Hidden { get; set; }
        public string Id { get; set; }
        public User ModifiedBy { get; set; }
        public string ModifiedOn { get; set; }
        public string Name { get; set; }
        public string ParentId { get; set; }
        public string ParentType { get; set; }
        /// <summary>
        /// Revision is a plain int, unlike the nullable ExplorerItem.Revision, so it defaults to 0
        /// when never set.
        /// </summary>
        public int Revision { get; set; }
        public string RuntimeId { get; set; }
        public string RuntimeType { get; set; }
        /// <summary>
        /// Size is int? here, while ExplorerItem.Size is double?.
        /// </summary>
        public int? Size { get; set; }
        public string Status { get; set; }
        public List<string> ThumbnailUrl { get; set; }
        public string Type { get; set; }
        public string VersionId { get; set; }
    }
}
