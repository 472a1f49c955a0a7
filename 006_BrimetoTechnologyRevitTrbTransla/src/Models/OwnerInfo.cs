/*
 * User id plus first and last name, each null until set.
 */
namespace Brimeto.Technology.RevitTrbTranslator.Models;

public class OwnerInfo
{
  public string TcUserId { get; set; } = null;
  public string FirstName { get; set; } = null;
  public string LastName { get; set; } = null;
}
