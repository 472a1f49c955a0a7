// Plain stand-in for the native RenderInterface (DirectX renderer) types that 001 (InteropDx) names; not the
// renderer itself. Opaque structs, and the flag sets 001 combines.
namespace RenderInterface
{
    [Flags]
    public enum EffectFlags : uint { }

    [Flags]
    public enum DebugOptions : uint { }

    [Flags]
    public enum EngineTypeFlags : uint { }

    [Flags]
    public enum VisualObjectTypes : uint { }

    public struct IRenderEngine
    {
        public struct InitializationResult { }
    }

    public struct IRenderView { }
    public struct Billboard { }
    public struct Billboards { }
    public struct Lines25D { }
    public struct Lines3D { }
    public struct Material { }
    public struct Point { }
    public struct PointSet { }
    public struct Texture { }
    public struct Topology { }
    public struct TriangleMesh { }
    public struct camera_s { }
    public struct vector2_t { }
    public struct vector3_t { }
    public struct vector4_t { }
    public struct vertex3_t { }
}
