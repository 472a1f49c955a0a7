/*
 * Severity levels for messages: information, warning, error.
 */
namespace Brimeto.Technology.RevitTrbTranslator.Utils
{
	public enum MessageType
	{
		Information,
		Warning,
		Error
	}
}
