/*
 * Wraps a native inspection library through P/Invoke. Parameter objects hold a native handle that
 * is configured through getters and setters. An Inspection is built from a configured parameter
 * and then queried for distances, and Library reports version numbers. Clouds, triangles and
 * thresholds are set on the parameter before the Inspection constructor passes its handle to the
 * native create call. Most native calls return a long that is cast to Sde.SdeResult, and any value
 * other than SDE_OK becomes an exception from Sde.SdeException.Get.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Brimeto.Sdi
{		
	public class Inspection : Sde.Inspection
	{      
		/// <summary>
		/// Holds the caller's delegate so it stays reachable as long as this object does, because
		/// the pointer from Marshal.GetFunctionPointerForDelegate does not keep the delegate alive
		/// by itself, and the native side receives only that pointer.
		/// </summary>
		[ThreadStatic] private Sde.ProgressionDelegate progressCallback = null;
		/// <summary>
		/// Set only by the linking constructor; it keeps a reference to the inspection whose native
		/// handle bytes were copied into this one.
		/// </summary>
		private Sde.Inspection linkedInspection;
		/// <summary>
		/// Every native entry point in this class is resolved from this library name.
		/// </summary>
		private const string SDI_API_DLL = "SDI_API_x64.dll";
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspection_Create(Sde.SdeOpaquePtr param, out Sde.SdeOpaquePtr inspection, System.IntPtr progressCb, System.IntPtr progressUserData);

		/// <summary>
		/// Creates a new native inspection from the parameter's handle and writes the resulting
		/// handle into opaque. Without a callback a zero function pointer is passed, and a zero
		/// user-data pointer is passed in every case.
		/// </summary>
		public Inspection(InspectionParameter parameter, Sde.ProgressionDelegate progressionCallback = null)
		{			
			var progressCallbackFunctionPointer = System.IntPtr.Zero;
			
			if (null != progressionCallback)
			{
				progressCallback = progressionCallback;
				progressCallbackFunctionPointer = Marshal.GetFunctionPointerForDelegate(progressCallback);
			}
				
			// The out argument fills this.opaque directly; on a non-OK result the exception is
			// thrown before Register runs.
			Sde.SdeResult result = (Sde.SdeResult)sdi_inspection_Create(parameter.opaque, out this.opaque, progressCallbackFunctionPointer, System.IntPtr.Zero);
			if (result != Sde.SdeResult.SDE_OK)
				throw Sde.SdeException.Get(result);
			
			Register();
		}

		/// <summary>
		/// Builds a second wrapper around an existing inspection by copying the bytes of its opaque
		/// handle, so both objects refer to the same native inspection. A null argument throws
		/// before anything is copied, and unlike the other constructor this one does not call
		/// Register.
		/// </summary>
		public Inspection(Sde.Inspection aInspectionToLink)
		{
			if (aInspectionToLink == null)
			{
				throw new ArgumentNullException(nameof(aInspectionToLink));
			}
			// CopyTo writes into the existing array of this.opaque starting at index 0, so that
			// array must already be at least as long as the source's.
			aInspectionToLink.opaque._.CopyTo(this.opaque._, 0);

			this.sourceCloud = aInspectionToLink.SourceCloud;
			this.linkedInspection = aInspectionToLink;
		}
	
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspection_GetMinMaxDistances(Sde.SdeOpaquePtr inspection, out double min, out double max);
        /// <summary>
        /// Fetches both distance extremes in one native call, writing straight into the Min and Max
        /// fields of a fresh range, so a new range is built on each read.
        /// </summary>
        public override Sde.Inspection.InspectionRange MinMax
		{
			get
			{
				Sde.Inspection.InspectionRange range = new Sde.Inspection.InspectionRange();
				Sde.SdeResult result = (Sde.SdeResult)sdi_inspection_GetMinMaxDistances(this.opaque, out range.Min, out range.Max);
				if (Sde.SdeResult.SDE_OK != result)
					throw Sde.SdeException.Get(result);
				
				return range;
			}
		}

		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspection_GetInspectionDistanceFromPointId(Sde.SdeOpaquePtr inspection, Sde.PointId pointId, out double inspectionValue);
		/// <summary>
		/// Asks the native inspection for the distance stored for the given point id; an id the
		/// native side rejects surfaces as an SdeException.
		/// </summary>
		public double GetInspectionValue(Sde.PointId aPointId)
		{
			Sde.SdeResult result = (Sde.SdeResult)sdi_inspection_GetInspectionDistanceFromPointId(opaque, aPointId, out double ret);
			if (result != Sde.SdeResult.SDE_OK)
				throw Sde.SdeException.Get(result);

			return ret;
		}
		
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspection_ControlPoints(Sde.SdeOpaquePtr inspection,
																		 [In, MarshalAs(UnmanagedType.LPArray,SizeParamIndex=2)] Sde.Ext.Point3D[] control_points,
																		 long count,
																		 [In, Out, MarshalAs(UnmanagedType.LPArray,SizeParamIndex=2)] Sde.InspectedPoint[] inspected_points);
		/// <summary>
		/// Copies the collection into an array because the native call takes a contiguous array,
		/// then sizes the output array to the same count.
		/// </summary>
		public Sde.InspectedPoint[] ControlPoints(ICollection<Sde.Ext.Point3D> aControlPoints)
		{	
			// i ends equal to the number of items enumerated; for three control points it is 3,
			// which is passed as the count for both arrays through SizeParamIndex.
			int i = 0;
			var userControlPoints = new Sde.Ext.Point3D[aControlPoints.Count];
			foreach (var pt in aControlPoints)
			{
				userControlPoints[i] = pt;
				++i;
			}

			var inspectedPoints = new Sde.InspectedPoint[aControlPoints.Count];
			// inspected_points is marshaled In and Out, so values the native side writes into the
			// array are copied back into inspectedPoints before it is returned. An empty
			// collection passes two zero-length arrays with a count of 0.
			Sde.SdeResult result = (Sde.SdeResult)sdi_inspection_ControlPoints(this.opaque, userControlPoints, i, inspectedPoints);
			if (result != Sde.SdeResult.SDE_OK)
				throw Sde.SdeException.Get(result);

			return inspectedPoints;
		}
	}

	/// <summary>
	/// Base for inspection settings. Its constructor is protected and creates no handle, so each
	/// subclass fills opaque through its own native create call before any property here is used.
	/// </summary>
	public class InspectionParameter :
    Sde.HandleObject
	{
		private const string SDI_API_DLL = "SDI_API_x64.dll";
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparameter_ClearMaxDistanceThreshold(Sde.SdeOpaquePtr param);
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparameter_SetMaxDistanceThreshold(Sde.SdeOpaquePtr param, double max);
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparameter_GetMaxDistanceThreshold(Sde.SdeOpaquePtr param, out double max);
		
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparameter_SetIsSignedDistance(Sde.SdeOpaquePtr param, bool signed);
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparameter_GetIsSignedDistance(Sde.SdeOpaquePtr param, out bool signed);
		
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparameter_Delete(ref Sde.SdeOpaquePtr param);
					
		protected InspectionParameter() { }
		
		public void ClearMaxDistanceThreshold()
		{
			Sde.SdeResult result;

			result = (Sde.SdeResult)sdi_inspectionparameter_ClearMaxDistanceThreshold(this.opaque);
			if (result != Sde.SdeResult.SDE_OK)
				throw Sde.SdeException.Get(result);
		}
		
		/// <summary>
		/// Each read and write goes straight to the native parameter; nothing is cached on the
		/// managed side.
		/// </summary>
		public double MaxDistanceThreshold
		{
			get
			{
				double max;

				Sde.SdeResult result = (Sde.SdeResult)sdi_inspectionparameter_GetMaxDistanceThreshold(this.opaque, out max);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);
				
				return max;
			}
			set
			{
				Sde.SdeResult result;
				
				result = (Sde.SdeResult)sdi_inspectionparameter_SetMaxDistanceThreshold(this.opaque, value);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);
			}
		}
		
		/// <summary>
		/// The bool is marshaled with the default P/Invoke rule, as a four-byte value, in both
		/// directions.
		/// </summary>
		public bool IsSignedDistance
		{
			get
			{
				bool dist;
				Sde.SdeResult result = (Sde.SdeResult)sdi_inspectionparameter_GetIsSignedDistance(this.opaque, out dist);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);
				
				return dist;
			}
			set
			{
				Sde.SdeResult result;

				result = (Sde.SdeResult)sdi_inspectionparameter_SetIsSignedDistance(this.opaque, value);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);
			}
		}

		/// <summary>
		/// Releases the native parameter by reference so the native side can update the handle. Its
		/// result code is not checked, so a failed release raises nothing.
		/// </summary>
		protected override void Delete()
		{
			sdi_inspectionparameter_Delete(ref this.opaque);
		}
		
	}
	
	/// <summary>
	/// Settings that compare one cloud with another. The constructor creates the native parameter,
	/// and the clouds are assigned afterwards through the properties.
	/// </summary>
	public class InspectionParameterCloudToCloud : InspectionParameter
	{
		private const string SDI_API_DLL = "SDI_API_x64.dll";
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtocloud_Create(out Sde.SdeOpaquePtr param);
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtocloud_SetFixDensity(Sde.SdeOpaquePtr param, bool fix);
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtocloud_GetFixDensity(Sde.SdeOpaquePtr param, out bool fix);
		
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtocloud_SetComparisonCloud(Sde.SdeOpaquePtr param, Sde.SdeOpaquePtr cloud);
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtocloud_GetComparisonCloud(Sde.SdeOpaquePtr param, out Sde.SdeOpaquePtr cloud);
		
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtocloud_SetReferenceCloud(Sde.SdeOpaquePtr param, Sde.SdeOpaquePtr cloud);
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtocloud_GetReferenceCloud(Sde.SdeOpaquePtr param, out Sde.SdeOpaquePtr cloud);
	
		public InspectionParameterCloudToCloud() : base()
		{
			Sde.SdeResult result;

			// A non-OK result throws from the constructor, so no object is returned.
			result = (Sde.SdeResult)sdi_inspectionparametercloudtocloud_Create(out this.opaque);
			if (result != Sde.SdeResult.SDE_OK)
				throw Sde.SdeException.Get(result);
		}
		
		public bool FixDensity
		{
			get
			{
				bool res;
				Sde.SdeResult result = (Sde.SdeResult)sdi_inspectionparametercloudtocloud_GetFixDensity(this.opaque, out res);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);

				return res;
			}
			set
			{
				Sde.SdeResult result;

				result = (Sde.SdeResult)sdi_inspectionparametercloudtocloud_SetFixDensity(this.opaque, value);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);
			}
		}
		
		/// <summary>
		/// Each read wraps the returned handle in a new Sde.Cloud and Sde.SdeObject, so two reads
		/// give two distinct managed objects. Assigning null throws NullReferenceException when
		/// value.opaque is read.
		/// </summary>
		public Sde.Cloud ComparisonCloud
		{
			get
			{
				Sde.SdeOpaquePtr cloud;
				Sde.SdeResult result = (Sde.SdeResult)sdi_inspectionparametercloudtocloud_GetComparisonCloud(this.opaque, out cloud);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);

				return new Sde.Cloud(new Sde.SdeObject(cloud));
			}
			set
			{
				Sde.SdeResult result;
			
				result = (Sde.SdeResult)sdi_inspectionparametercloudtocloud_SetComparisonCloud(this.opaque, value.opaque);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);
			}
		}
		
		/// <summary>
		/// Works like ComparisonCloud but for the reference side; the same wrapping and null rule
		/// apply.
		/// </summary>
		public Sde.Cloud ReferenceCloud
		{
			get
			{
				Sde.SdeOpaquePtr cloud;
				Sde.SdeResult result = (Sde.SdeResult)sdi_inspectionparametercloudtocloud_GetReferenceCloud(this.opaque, out cloud);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);

				return new Sde.Cloud(new Sde.SdeObject(cloud));
			}
			set
			{
				Sde.SdeResult result;
				
				result = (Sde.SdeResult)sdi_inspectionparametercloudtocloud_SetReferenceCloud(this.opaque, value.opaque);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);
			}
		}
	}
	
	/// <summary>
	/// Settings that compare a cloud with a set of triangles, which are given in place of a second
	/// cloud.
	/// </summary>
	public class InspectionParameterCloudToTriangles : InspectionParameter
	{
		private const string SDI_API_DLL = "SDI_API_x64.dll";
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtotriangles_Create(out Sde.SdeOpaquePtr param);
		
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtotriangles_SetComparisonCloud(Sde.SdeOpaquePtr param, Sde.SdeOpaquePtr cloud);
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtotriangles_GetComparisonCloud(Sde.SdeOpaquePtr param, out Sde.SdeOpaquePtr cloud);
		
		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long sdi_inspectionparametercloudtotriangles_AddReferenceTriangles(Sde.SdeOpaquePtr param,
																										  [In, Out, MarshalAs(UnmanagedType.LPArray,SizeParamIndex=2)] Sde.Triangle[] triangles, long count);
	
		public InspectionParameterCloudToTriangles() : base()
		{
			Sde.SdeResult result;

			result = (Sde.SdeResult)sdi_inspectionparametercloudtotriangles_Create(out this.opaque);
			if (result != Sde.SdeResult.SDE_OK)
				throw Sde.SdeException.Get(result);
		}
		
		public Sde.Cloud ComparisonCloud
		{
			get
			{
				Sde.SdeOpaquePtr cloud;
				Sde.SdeResult result = (Sde.SdeResult)sdi_inspectionparametercloudtotriangles_GetComparisonCloud(this.opaque, out cloud);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);

				return new Sde.Cloud(new Sde.SdeObject(cloud));
			}
			set
			{
				Sde.SdeResult result;
			
				result = (Sde.SdeResult)sdi_inspectionparametercloudtotriangles_SetComparisonCloud(this.opaque, value.opaque);
				if (result != Sde.SdeResult.SDE_OK)
					throw Sde.SdeException.Get(result);
			}
		}

        /// <summary>
        /// Passes the whole array with its Length as the count; a null array throws
        /// NullReferenceException before the native call. The array is marshaled In and Out, so the
        /// native side may write back into the caller's array.
        /// </summary>
        public void AddReferenceTriangles(Sde.Triangle[] triangles)
        {
			Sde.SdeResult result;

			result = (Sde.SdeResult)sdi_inspectionparametercloudtotriangles_AddReferenceTriangles(opaque, triangles, triangles.Length);
			if (result != Sde.SdeResult.SDE_OK)
				throw Sde.SdeException.Get(result);
        }
	}

	/// <summary>
	/// Static helpers that report the native library's version numbers, calling the library again
	/// on each use.
	/// </summary>
	public class Library
	{
		private const string SDI_API_DLL = "SDI_API_x64.dll";

		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long SDI_GetAPIVersion();

		[DllImport(SDI_API_DLL, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern long SDI_GetLibraryVersion();

		[DllImport(SDI_API_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern long SDI_GetAdvancedLibraryVersion(out IntPtr version);

		/// <summary>
		/// Truncates the long to Int32, then splits it by 100: 203 gives major 203/100 = 2 and
		/// minor 203 % 100 = 3, so the result is 2.3.0.0.
		/// </summary>
		public static Version GetAPIVersion()
		{
			Int32 ver = (Int32)SDI_GetAPIVersion();
			return new Version(ver/100, ver % 100, 0, 0);
		}

		public static Version GetLibraryVersion()
		{
				Version v;
				IntPtr version;
				// The result code of this call is ignored. A zero pointer makes PtrToStringAnsi
				// return null, which the next line turns into an empty string.
				SDI_GetAdvancedLibraryVersion(out version);
				System.Text.RegularExpressions.MatchCollection numbers = System.Text.RegularExpressions.Regex.Matches(Marshal.PtrToStringAnsi(version) ?? string.Empty, "[0-9][0-9]*");
				// Fewer than four digit runs make the MatchCollection indexer throw
				// ArgumentOutOfRangeException, and any runs past the fourth are ignored.
				v = new Version(Int32.Parse(numbers[0].Value), Int32.Parse(numbers[1].Value), Int32.Parse(numbers[2].Value), Int32.Parse(numbers[3].Value));
				return v;
		}
	}
}
