// Stand-in for the Revit host API (Autodesk.Revit.Exceptions: a user cancelling a pick), written from this project's callers;
// not the API itself.

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
