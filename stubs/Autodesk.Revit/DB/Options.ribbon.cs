// Stand-in for the Revit host API (Autodesk.Revit.DB.Options as a disposable), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    public partial class Options : IDisposable
    {
        /// <summary>Holds nothing to release here.</summary>
        public void Dispose() { }
    }
}
