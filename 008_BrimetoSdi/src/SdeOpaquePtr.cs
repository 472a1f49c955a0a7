/*
 * Declares a result-code enum and an object-type enum, both long-backed.
 */
namespace Brimeto.Sdi
{
	internal enum SdeResult : long
	{
		SDINewErrorType = -10000L
	}

	public enum SDIType : long
	{
		SDINewObjectType = 10000L
	}
}
