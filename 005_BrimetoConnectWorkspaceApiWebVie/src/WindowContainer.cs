using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Brimeto.Connect.WorkspaceApi.Interfaces;
using Brimeto.Connect.WorkspaceApi.Models;

namespace Brimeto.Connect.WorkspaceApi.WebView;

/// <summary>
/// Default WebView Window Container.
/// </summary>
public class WindowContainer : IWindowContainer<WebView2>
{
    /// <summary>
    /// <inheritdoc />
    /// </summary>
    public WebView2 Window { get; }

    /// <summary>
    /// <inheritdoc />
    /// </summary>
    public Guid WindowId { get; } = Guid.NewGuid();
    
    /// <summary>
    /// Constructs a WindowContainer.
    /// </summary>
    /// <param name="window">Associated WebView2</param>
    public WindowContainer(WebView2 window)
    {
        // The id is assigned once at construction, so re-adding the same WebView2 yields a new
        // container with a different id.
        Window = window;
    }
}
