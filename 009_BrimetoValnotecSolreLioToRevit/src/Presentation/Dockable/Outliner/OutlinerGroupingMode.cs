/*
 * Ways the outliner groups elements: level, category, source, or phase.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.Outliner;

public enum OutlinerGroupingMode
{
  Level,
  Category,
  Source,
  Phase,
}
