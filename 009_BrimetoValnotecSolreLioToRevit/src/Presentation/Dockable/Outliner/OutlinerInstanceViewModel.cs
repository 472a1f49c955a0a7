/*
 * Tree node for one placed element. It carries family and type names, element id, kind and type
 * leaves, plus a hidden-in-view flag that raises change notification.
 */
using System.Collections.Generic;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

public sealed class OutlinerInstanceViewModel : OutlinerNodeViewModel
{
    public string FamilyName { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public long ElementId { get; set; }
    public bool IsSystemFamily { get; set; }
    public OutlinerElementKind Kind { get; set; }
    public List<OutlinerTypeLeafViewModel> TypeLeaves { get; set; } = new();

    // System families (walls/floors) surface TypeName as their primary label when it is set.
    public string DisplayName => Kind == OutlinerElementKind.SystemFamily && !string.IsNullOrWhiteSpace(TypeName)
        ? TypeName
        : FamilyName;

    private bool _isHiddenInView;
    /// <summary>
    /// Raising this does not refresh the owning group. The group's AllInstancesHidden updates only
    /// when its NotifyVisibilityChanged is called.
    /// </summary>
    public bool IsHiddenInView { get => _isHiddenInView; set => SetProperty(ref _isHiddenInView, value); }
}
