// Plain stand-in for the ModelViewerCore viewer library (written from the callers in 009); not the library itself.
namespace Brimeto.Technology.ModelViewerCore.Workspace.Graphics
{
    /// <summary>How a workspace's viewport redraws.</summary>
    public enum ViewportType
    {
        Dynamic,
    }
}

namespace Brimeto.Technology.ModelViewerCore.Workspace.Graphics.Manipulation.Navigation3D
{
    /// <summary>The mouse navigation behaviour of a workspace (orbit, pan, zoom); nothing to drive here.</summary>
    public class Navigation
    {
    }
}
