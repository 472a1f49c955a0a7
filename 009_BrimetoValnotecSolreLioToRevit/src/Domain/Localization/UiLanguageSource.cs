/*
 * Whether the UI language came from Revit or a fallback.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;

public enum UiLanguageSource
{
  Revit,
  Fallback,
}
