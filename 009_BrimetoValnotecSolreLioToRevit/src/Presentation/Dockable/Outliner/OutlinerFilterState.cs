/*
 * Plain data for a filter: four dimensions, each a list of named rows with a checked flag. New
 * rows start checked and new lists start empty.
 */
using System.Collections.Generic;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

public class FilterItem
{
    public string Name { get; set; } = string.Empty;
    public bool IsSelected { get; set; } = true;
}

public class OutlinerFilterState
{
    public List<FilterItem> Categories { get; set; } = new();
    public List<FilterItem> Sources { get; set; } = new();
    public List<FilterItem> Levels { get; set; } = new();
    public List<FilterItem> Phases { get; set; } = new();
}
