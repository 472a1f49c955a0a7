/*
 * Snake-case analytics values naming links clicked in the info window, sent with the slide name.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class InfoLinkName
{
  public const string HelpCenter = "help_center";
  public const string OpenLogFolder = "open_log_folder";
  public const string ContactSupport = "contact_support";
  public const string LearnAboutValnoTec = "learn_about_valnotec";
}
