/*
 * Analytics names of the info window slides, used by slide, close and link events.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Analytics;

public static class InfoSlideName
{
  public const string About = "about";
  public const string HowItWorks = "how_it_works";
  public const string Tips = "tips";
  public const string Products = "products";
}
