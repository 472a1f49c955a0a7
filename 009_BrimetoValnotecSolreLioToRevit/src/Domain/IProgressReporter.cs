/*
 * Contract for a progress reporter that holds a counter against a Total, a message, a title and a
 * cancel flag. ShowWithOperation takes a delegate that receives a reporter and returns a Status.
 */
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using System;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain
{
  public interface IProgressReporter
  {
    int Progress { get; }

    /// <summary>
    /// The increment defaults to 1, so a call with no argument advances one step.
    /// </summary>
    void IncrementProgress(int incrementer = 1);

    void SetProgress(int value);

    int Count { get; }

    int Total { get; set; }

    void SetProgressMessage(string message, bool forceUpdate = false);

    /// <summary>
    /// Updates the importer field summary with planned object and plane counts.
    /// </summary>
    void SetImportTotals(int objectCount, int planeCount)
    {
    }

    bool IsCancelled { get; }

    void SetTitleText(string title);

    Status ShowWithOperation(Func<IProgressReporter, Status> operation);

    void SetTotal(int total);

    void Close();
  }
}
