// Plain stand-in for the Sde base types that Brimeto.Sdi (008) wraps; not the library itself.
// Declarations as far as 008 compiles: the native inspection engine (SDI_API_x64.dll) stays out,
// so every call that reaches it fails at run time.
using System.Runtime.InteropServices;

namespace Sde
{
	public enum SdeResult : long
	{
		SDE_OK = 0L
	}

	public class SdeException : Exception
	{
		public SdeException(SdeResult result) : base("Sde call failed: " + result) { }

		public static SdeException Get(SdeResult result) => new SdeException(result);
	}

	/// <summary>Native handle, copied by value into the native calls.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SdeOpaquePtr
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public byte[] _;
	}

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void ProgressionDelegate(double progress, IntPtr userData);

	public class HandleObject
	{
		public SdeOpaquePtr opaque = new SdeOpaquePtr { _ = new byte[8] };

		protected virtual void Delete() { }
	}

	public class SdeObject : HandleObject
	{
		public SdeObject(SdeOpaquePtr opaque) { this.opaque = opaque; }
	}

	public class Cloud : SdeObject
	{
		public Cloud(SdeObject obj) : base(obj.opaque) { }
	}

	public abstract class Inspection : HandleObject
	{
		public struct InspectionRange
		{
			public double Min;
			public double Max;
		}

		protected Cloud sourceCloud;

		public Cloud SourceCloud => sourceCloud;

		public abstract InspectionRange MinMax { get; }

		/// <summary>Called once the native inspection exists; the stand-in keeps no registry.</summary>
		protected void Register() { }
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct PointId { }

	[StructLayout(LayoutKind.Sequential)]
	public struct InspectedPoint { }

	[StructLayout(LayoutKind.Sequential)]
	public struct Triangle { }
}

namespace Sde.Ext
{
	[StructLayout(LayoutKind.Sequential)]
	public struct Point3D { }
}
