/*
 * Pairs the upload files produced by a conversion with a flag saying whether it was cancelled;
 * both are set once in the constructor and are read-only.
 */
using WelleVia.Utils.BrimetoConnect;

namespace Brimeto.Technology.RevitTrbTranslator.Models
{
  /// <summary>
  /// Conversion result with output files.
  /// </summary>
  public class ConversionResult
  {
    public WelleVia.Utils.BrimetoConnect.UploadFilesDictionary<UploadFileItem> Files { get; }
    public bool IsCancelled { get; }

    public ConversionResult(WelleVia.Utils.BrimetoConnect.UploadFilesDictionary<UploadFileItem> files, bool isCancelled)
    {
      Files = files;
      IsCancelled = isCancelled;
    }
  }
}
