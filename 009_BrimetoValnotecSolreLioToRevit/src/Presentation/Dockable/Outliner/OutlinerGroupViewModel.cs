/*
 * Tree node for a named group of element instances. Its label pairs the group name with a count.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

public sealed class OutlinerGroupViewModel : OutlinerNodeViewModel
{
    public string GroupName { get; set; } = string.Empty;
    public int TotalInstances { get; set; }
    public List<OutlinerInstanceViewModel> Instances { get; set; } = new();

    /// <summary>
    /// Example: GroupName "Doors" with TotalInstances 12 shows as "Doors  (12)". The count is set
    /// on its own and is not derived from Instances.
    /// </summary>
    public string DisplayName => $"{GroupName}  ({TotalInstances})";

    // An empty Instances list stays false rather than letting All() vacuously return true.
    public bool AllInstancesHidden => Instances.Count > 0 && Instances.All(i => i.IsHiddenInView);

    /// <summary>
    /// AllInstancesHidden has no backing field, so this must be called after instance visibility
    /// changes for bindings to refresh.
    /// </summary>
    public void NotifyVisibilityChanged() => OnPropertyChanged(nameof(AllInstancesHidden));
}
