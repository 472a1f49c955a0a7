// Stand-in for the Revit host API (Autodesk.Revit.UI task dialogs with buttons), written from this project's callers;
// not the API itself.

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public partial class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public TaskDialogCommonButtons CommonButtons { get; set; }

        public TaskDialogResult DefaultButton { get; set; }

        /// <summary>
        /// Stand-in only: how the user answers a dialog; unset, it is answered with its default button
        /// (Close when it names none).
        /// </summary>
        public static Func<TaskDialog, TaskDialogResult> Answer { get; set; }

        /// <summary>Recorded in <see cref="Shown"/> as (title, instruction and content on separate lines).</summary>
        public TaskDialogResult Show()
        {
            string text = string.Join("\n", new[] { MainInstruction, MainContent }.Where(s => !string.IsNullOrEmpty(s)));
            lock (Shown)
            {
                Shown.Add((Title, text));
            }
            return Answer?.Invoke(this) ?? DefaultButton;
        }
    }
}
