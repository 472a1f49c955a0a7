/*
 * Colours selectable objects by material or by IFC class.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.SelectObjects;

public enum ColourBy
{
  Materials,
  IfcClass,
}
