namespace Brimeto.Valnotec.SolreLioToRevit.Domain
{
  /// <summary>
  /// One saved import setting that was corrected automatically.
  /// </summary>
  /// <param name="Kind">The setting that was corrected.</param>
  /// <param name="Key">The saved name that was looked up.</param>
  /// <param name="FileValue">What the settings file held.</param>
  /// <param name="AppliedValue">The value applied instead.</param>
  /// <param name="Rule">The rule that produced <paramref name="AppliedValue"/>.</param>
  public sealed record SettingCorrection(
    SettingCorrectionKind Kind,
    string Key,
    string FileValue,
    string AppliedValue,
    string Rule);
}
