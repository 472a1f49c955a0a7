namespace Brimeto.Valnotec.SolreLioToRevit.Data.Connect;

using System.Collections.Generic;

/// <summary>
/// Summary of a Trimble Connect workspace license.
/// </summary>
/// <param name="Identifier">Unique identifier of the license.</param>
/// <param name="Name">Display name of the license (e.g. workspace or account name).</param>
/// <param name="AccountIds">List of account identifiers associated with this license.</param>
public sealed record ConnectLicenseSummary(
    string Identifier,
    string Name,
    IReadOnlyList<string> AccountIds);
