// Stand-in for the Revit host API (Autodesk.Revit.UI / .Attributes: external commands and applications, task dialogs),
// written from this project's callers; not the API itself.

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>The elements a command may hand back to the host.</summary>
    public class ElementSet
    {
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded,
        Failed,
        Cancelled,
    }

    /// <summary>What the host gives a command: here made by a test around its UIApplication.</summary>
    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public enum TaskDialogResult
    {
        Close,
        Yes,
        No,
    }

    /// <summary>
    /// There is no screen here: a dialog is recorded in <see cref="Shown"/> (title, text) and
    /// answered with Close, as the single-button dialog would be.
    /// </summary>
    public partial class TaskDialog
    {
        /// <summary>Stand-in only: the dialogs shown so far, oldest first.</summary>
        public static List<(string Title, string Text)> Shown { get; } = new();

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            lock (Shown)
            {
                Shown.Add((title, mainInstruction));
            }
            return TaskDialogResult.Close;
        }
    }
}
