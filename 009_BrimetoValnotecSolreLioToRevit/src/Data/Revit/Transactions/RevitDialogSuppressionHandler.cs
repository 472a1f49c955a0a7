using Autodesk.Revit.UI;
using Brimeto.Valnotec.SolreLioToRevit.Domain;

namespace Brimeto.Valnotec.SolreLioToRevit.Data.Revit.Transactions
{
    /// <summary>
    /// Handles suppression of Revit dialog prompts during transaction processing
    /// </summary>
    public class RevitDialogSuppressionHandler
    {
        private readonly UIApplication _uiApplication;
        private readonly IReadOnlyCollection<string> _answerOk;
        private bool _isEnabled;

        /// <summary>
        /// Creates a new instance of RevitDialogSuppressionHandler
        /// </summary>
        /// <param name="uiApplication">The Revit UI application instance</param>
        /// <param name="answerOk">Dialog IDs that should always be answered with OK (1)</param>
        public RevitDialogSuppressionHandler(UIApplication uiApplication, IReadOnlyCollection<string> answerOk = null)
        {
            _uiApplication = uiApplication;
            // With no list given, only the built-in IDs and warning patterns are answered.
            _answerOk = answerOk ?? [];
            _isEnabled = false;
        }

        /// <summary>
        /// Enables dialog suppression for the current UIApplication
        /// </summary>
        public void EnableSuppression()
        {
            // The guard stops the handler being subscribed twice, which would make it run twice
            // for each dialog.
            if (_isEnabled)
                return;

            try
            {
                _uiApplication.DialogBoxShowing += OnDialogBoxShowing;
                _isEnabled = true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to enable dialog suppression", ex);
            }
        }

        /// <summary>
        /// Disables dialog suppression and restores default dialog behavior
        /// </summary>
        public void DisableSuppression()
        {
            if (!_isEnabled)
                return;

            try
            {
                // Unsubscribing clears the flag only on success, so a failed detach can be tried
                // again later.
                _uiApplication.DialogBoxShowing -= OnDialogBoxShowing;
                _isEnabled = false;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to disable dialog suppression", ex);
            }
        }

        /// <summary>
        /// Event handler that processes dialog box showing events and suppresses warnings
        /// </summary>
        /// <param name="sender">Event source</param>
        /// <param name="e">Event arguments containing dialog information</param>
        private void OnDialogBoxShowing(object? sender, Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs e)
        {
            try
            {
                // A dialog without an ID is checked as "Unknown", so it can never match the
                // answer-OK list by accident.
                var dialogId = e.DialogId ?? "Unknown";

                // Answer selected prompts with OK so the operation can proceed unattended.
                if (_answerOk.Contains(dialogId, StringComparer.OrdinalIgnoreCase) || ShouldSuppressDialog(dialogId))
                {
                    e.OverrideResult((int)System.Windows.Forms.DialogResult.OK);
                    return;
                }

                // Dialogs that match a warning keyword get Yes instead of OK; any dialog that
                // matches nothing is left for the user to answer.
                if (IsWarningDialog(dialogId))
                    e.OverrideResult((int)System.Windows.Forms.DialogResult.Yes);
            }
            catch (Exception ex)
            {
                Log.Error("Error in dialog suppression handler", ex);
            }
        }

        /// <summary>
        /// Determines if a dialog should be automatically suppressed based on its ID
        /// </summary>
        /// <param name="dialogId">The dialog identifier</param>
        /// <returns>True if the dialog should be suppressed, false otherwise</returns>
        private bool ShouldSuppressDialog(string dialogId)
        {
            // Common Revit dialog IDs that can be suppressed during automated processing
            var suppressedDialogIds = new[]
            {
                "TaskDialog_Really_Print_Or_Export_Warnings",
                "TaskDialog_Missing_Third_Party_Updater",
                "TaskDialog_Element_Deletion_Warnings",
                "TaskDialog_Geometry_Warnings",
                "TaskDialog_Curve_Warnings",
                "TaskDialog_Material_Warnings",
                "TaskDialog_Family_Warnings"
            };

            // The match is by substring, so an ID that contains one of these names, for example
            // with a suffix, is also answered.
            return suppressedDialogIds.Any(id => dialogId.Contains(id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Determines if a dialog is a warning dialog that should be suppressed
        /// </summary>
        /// <param name="dialogId">The dialog identifier</param>
        /// <returns>True if it's a warning dialog, false otherwise</returns>
        private bool IsWarningDialog(string dialogId)
        {
            // Check for warning-related dialog ID patterns
            var warningPatterns = new[]
            {
                "warning", "warn", "caution", "notice", "geometry", "curve", "material", "family",
                "overlap", "gap", "tolerance", "precision"
            };

            var dialogText = dialogId.ToLowerInvariant();
            // Short keywords such as "gap" or "warn" match anywhere in the ID, so unrelated
            // dialogs that contain them are also answered with Yes.
            return warningPatterns.Any(keyword => dialogText.Contains(keyword));
        }
    }
}
