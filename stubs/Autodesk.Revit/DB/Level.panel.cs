// Stand-in for the Revit host API (Autodesk.Revit.DB level names), written from this project's callers; not the API itself.

namespace Autodesk.Revit.DB
{
    public partial class Level
    {
        /// <summary>As in the host, two levels of a document cannot share a name: a taken name is refused.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && !string.IsNullOrEmpty(value)
                    && Document.Elements.OfType<Level>().Any(l => l != this && l.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{value}' is already in use.");
                base.Name = value;
            }
        }
    }
}
