// Stand-in for the Revit host API (Autodesk.Revit.DB type previews), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    public partial class ElementType
    {
        /// <summary>Nothing is rendered here, so no type has a preview image.</summary>
        public System.Drawing.Bitmap GetPreviewImage(System.Drawing.Size size) => null;
    }
}
