/*
 * Groups selectable objects by IFC class or by tag.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

public enum SelectionGroupBy
{
  IfcClass,
  Tag,
}
