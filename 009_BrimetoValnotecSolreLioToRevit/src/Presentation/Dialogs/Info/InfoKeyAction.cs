/*
 * Info dialog key actions: none, close, previous slide or next slide.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dialogs.Info;

internal enum InfoKeyAction
{
  None,
  Close,
  PreviousSlide,
  NextSlide,
}
