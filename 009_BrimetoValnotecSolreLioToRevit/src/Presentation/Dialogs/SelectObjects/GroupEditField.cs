/*
 * Which group field is edited: category or shape type.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;

public enum GroupEditField
{
  Category,
  ShapeType,
}
