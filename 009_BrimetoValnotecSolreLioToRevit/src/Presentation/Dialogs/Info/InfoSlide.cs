using System;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

/// <summary>
/// One page of the Info window. Its element ids are built from <see cref="Key"/>:
/// the page is <c>info-tab-&lt;key-with-dashes&gt;</c> and its navigation dot is
/// <c>info-nav-dot-&lt;key-with-dashes&gt;</c>.
/// </summary>
public sealed class InfoSlide(string key, string title, int index) : ViewModelBase
{
    private bool _showBadge;
    private bool _isCurrent;

    public string Key { get; } = key;
    public string Title { get; } = title;
    public int Index { get; } = index;

    /// <summary>True on only the current slide.</summary>
    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }

    /// <summary>
    /// Underscores become dashes, so the key "release_notes" gives "info-tab-release-notes".
    /// </summary>
    public string TabId => $"info-tab-{Key.Replace('_', '-')}";
    public string DotId => $"info-nav-dot-{Key.Replace('_', '-')}";

    /// <summary>
    /// Set independently of IsCurrent, so a slide that is not current can still carry a badge.
    /// </summary>
    public bool ShowBadge { get => _showBadge; set => SetProperty(ref _showBadge, value); }
}
