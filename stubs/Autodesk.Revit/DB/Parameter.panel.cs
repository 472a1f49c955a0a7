// Stand-in for the Revit host API (Autodesk.Revit.DB parameter ids), written from this project's callers; not the API itself.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public partial class Parameter
    {
        private static readonly ConditionalWeakTable<Definition, ElementId> ProjectParameterIds = new();
        private static long nextProjectParameterId = -3000000;

        /// <summary>
        /// A built-in parameter's id is its BuiltInParameter number; any other parameter's id is its
        /// definition's, numbered here on first use.
        /// </summary>
        public ElementId Id =>
            Definition is InternalDefinition { BuiltInParameter: not BuiltInParameter.INVALID } builtIn
                ? new ElementId((long)builtIn.BuiltInParameter)
                : ProjectParameterIds.GetValue(Definition, _ => new ElementId(Interlocked.Decrement(ref nextProjectParameterId)));
    }
}
