using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using DomainLog = Brimeto.Valnotec.SolreLioToRevit.Domain.Log;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Services;

// Shared commit-status check: a commit that isn't Committed is logged as an error rather than
// silently swallowed.
internal static class TransactionLogging
{
    /// <summary>
    /// Returns true only for Committed; any other status (RolledBack, Pending, Error) is logged
    /// with the calling member and line filled in by the compiler.
    /// </summary>
    public static bool CheckCommit(
        this TransactionStatus status,
        string category,
        string logName,
        [CallerMemberName] string caller = "",
        [CallerLineNumber] int line = 0)
    {
        if (status == TransactionStatus.Committed)
        {
            return true;
        }
        DomainLog.Error($"[{category}] Transaction '{logName}' did not commit (status: {status}). (at {caller}:{line})");
        return false;
    }
}
