// Stand-in for the Revit host API (Autodesk.Revit.ApplicationServices / .Creation), written from this project's callers; not the API itself.

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>Stand-in: the host makes the one application; here a test does.</summary>
        public Application() { }

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        internal Application() { }

        public Autodesk.Revit.DB.Options NewGeometryOptions() => new Autodesk.Revit.DB.Options();
    }
}
