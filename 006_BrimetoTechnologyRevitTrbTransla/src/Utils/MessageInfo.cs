/*
 * Message text, its type and up to two action button labels, taken as input by
 * TranslationConfiguration.OnMessage.
 */
namespace Brimeto.Technology.RevitTrbTranslator.Utils
{
  public class MessageInfo
  {
    public string Message { get; set; } = null;
    public MessageType MessageType { get; set; }
    public string ActionButtonText_1 { get; set; } = null;
    public string ActionButtonText_2 { get; set; } = null;
  }
}
