using System;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info
{
    /// <summary>
    /// One product tab of the Info popup: its display name, the address its "Help Center" link opens,
    /// and the description page the tab shows.
    /// </summary>
    /// <param name="Key">The product's identity, separate from its display name.</param>
    /// <param name="Url">The plain top-level URL.</param>
    /// <param name="Description">Produces the description text on demand.</param>
    internal sealed record InfoProductDefinition(string Key, string Name, string Url, string LogoFile, Func<string> Description);
}
