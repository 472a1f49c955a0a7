/*
 * Button definition: label, optional Disabled flag and an OnClick given as a string.
 */
namespace Brimeto.Connect.WorkspaceApi.APIs
{
    public class FileActionButton
    {
        public string Label { get; set; }
        public bool? Disabled { get; set; }
        public string OnClick { get; set; }
    }
}
