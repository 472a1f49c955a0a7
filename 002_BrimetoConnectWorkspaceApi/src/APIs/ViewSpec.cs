/*
 * Saved view: ids, name, description, image data and thumbnail, a Camera, section planes, creator
 * and modifier with string timestamps, and lists of models and files.
 */
using System.Collections.Generic;

namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class ViewSpec
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProjectId { get; set; }
        public string ImageData { get; set; }
        public Camera Camera { get; set; }
        public List<SectionPlane> SectionPlanes { get; set; }
        public string Thumbnail { get; set; }
        /// <summary>
        /// CreatedBy and ModifiedBy use ConnectUser, while FileEntry uses User.
        /// </summary>
        public ConnectUser CreatedBy { get; set; }
        public string CreatedOn { get; set; }
        public ConnectUser ModifiedBy { get; set; }
        public string ModifiedOn { get; set; }
        public List<string> Models { get; set; }
        public List<string> Files { get; set; }
    }
}
