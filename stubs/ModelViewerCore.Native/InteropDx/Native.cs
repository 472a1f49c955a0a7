// Plain stand-in for the native view classes of InteropDx, the SolreLio index types and the window handles
// that 001 names; not the native code itself. Opaque structs unless 001 reads a member.
using System.Runtime.InteropServices;

namespace Brimeto.Technology.ModelViewerCore.InteropDx.Native
{
    /// <summary>One 32-byte entry per entity: the state code at offset 0, then the IDs of its drawables.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    public struct EntityProperties
    {
        public int State;
        public uint TrimeshID;
        public uint CylinderID;
        public uint GraphicsID;
    }

    public struct IDGenerator
    {
        public uint GenerateIDNative() => throw NativeStandIn.Missing();
    }

    public struct ObjectManipulator
    {
        public struct MaterialBinder { }
    }

    public struct CompPair { }
    public struct GraphicsManager { }
    public struct LineHandler { }
    public struct ProcessResults { }
    public struct StringProperties { }
    public struct TexturedBillboardHandler { }
    public struct ViewCamera { }
    public struct pb { }
    public struct pc { }
}

namespace SolreLio
{
    public struct EntityIndex_t { }
    public struct GeometryDefinitionIndex_t { }
    public struct LayerIndex_t { }
    public struct SurfaceMaterialIndex_t { }
}

namespace msclr.interop.details
{
    public struct pu { }
}

public struct HWND__ { }

public struct HDC__ { }

/// <summary>What a member of this stand-in throws when it is reached: the native code is not here.</summary>
public static class NativeStandIn
{
    public static NotSupportedException Missing() => new NotSupportedException("The native renderer is not available; this is a stand-in.");
}
