/*
 * Results a message handler returns; None also means no handler.
 */
namespace Brimeto.Technology.RevitTrbTranslator.Utils
{
  public enum MessageResult
  {
    None,
    Action1,
    Action2,
    Cancel
  }
}
