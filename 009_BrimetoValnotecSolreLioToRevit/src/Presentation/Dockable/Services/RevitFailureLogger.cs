using Autodesk.Revit.DB;
using DomainLog = Brimeto.Valnotec.SolreLioToRevit.Domain.Log;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

// Non-interactive failure preprocessor attached to a transaction. Every failure Revit reports is
// logged under the given category, and processing continues without showing a dialog.
internal sealed class RevitFailureLogger : IFailuresPreprocessor
{
    private readonly string _category;

    public RevitFailureLogger(string category)
    {
        _category = category;
    }

    /// <summary>
    /// Wraps the transaction's existing failure-handling options, so this must run before the
    /// transaction is started for the preprocessor to see its failures.
    /// </summary>
    public static void Attach(Transaction tx, string category)
    {
        FailureHandlingOptions failureOptions = tx.GetFailureHandlingOptions();
        failureOptions.SetFailuresPreprocessor(new RevitFailureLogger(category));
        tx.SetFailureHandlingOptions(failureOptions);
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
        {
            DomainLog.Error($"[{_category}] Revit failure ({failure.GetSeverity()}): {failure.GetDescriptionText()} [{failure.GetFailureDefinitionId().Guid}]");
        }

        // Continue lets Revit apply its default resolution for each failure; warnings are logged
        // but not deleted here, so they still remain on the document.
        return FailureProcessingResult.Continue;
    }
}
