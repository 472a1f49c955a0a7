/*
 * Name and version of an application, each null until assigned.
 */
namespace Brimeto.Technology.RevitTrbTranslator.Models;

public class ApplicationInfo
{
  public string Name { get; set; } = null;
  public string Version { get; set; } = null;
}
