// Stand-in for the Revit host API (Autodesk.Revit.DB.SpecTypeId.Reference), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new("spec:reference.material");
        }
    }
}
