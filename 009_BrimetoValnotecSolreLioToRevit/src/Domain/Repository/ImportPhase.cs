/*
 * Display labels marking completion of each of the three import passes.
 */
namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Repository;

public static class ImportPhase
{
  public const string Pass1Complete = "Pass 1 Complete";
  public const string Pass2Complete = "Pass 2 Complete";
  public const string Pass3Complete = "Pass 3 Complete";
}
