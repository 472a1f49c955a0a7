namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Materials;

/// <summary>One loaded keynote line from Revit's keynote table: the key, with its
/// description.</summary>
public sealed class KeynoteEntryModel
{
    public string Key { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// Entries with no description show the key alone; otherwise there are two spaces between key
    /// and text.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(Text) ? Key : $"{Key}  {Text}";
}
