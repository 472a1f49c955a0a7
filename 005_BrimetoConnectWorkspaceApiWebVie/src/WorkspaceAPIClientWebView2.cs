/*
 * Bridges the WorkspaceAPIClient base to WebView2 controls. Each registered WebView2 routes its
 * WebMessageReceived event to OnMessageReceived, which passes the JSON to HandleReceivedMessage
 * and, for function requests, posts the response back to the sender. Events, requests and connect
 * replies all go out the same way: build a post script for the target's Source, then run it with
 * ExecuteScriptAsync. WindowContainers is the shared registry that maps a CoreWebView2 back to its
 * WindowId. Connect registers the host window before calling TryConnect so that replies can be
 * routed to it.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Brimeto.Connect.WorkspaceApi.APIs;
using Brimeto.Connect.WorkspaceApi.Interfaces;
using Brimeto.Connect.WorkspaceApi.Models;
using Brimeto.Connect.WorkspaceApi.Utils;

namespace Brimeto.Connect.WorkspaceApi.WebView;

/// <summary>
/// Implementation of WorkspaceAPIClient to support WebView2.
/// </summary>
[ExcludeFromCodeCoverage]
public class WorkspaceAPIClientWebView2 : WorkspaceAPIClient<WebView2>
{
    /// <summary>
    /// Lookups in this registry compare WebView2 or CoreWebView2 instances by reference.
    /// </summary>
    private readonly List<WindowContainer> WindowContainers = [];

    /// <summary>
    /// <inheritdoc />
    /// </summary>
    public override IWindowContainer<WebView2> AddWindow(WebView2 browserWindow)
    {
        // CoreWebView2 must already be initialized, because the handler is attached to it
        // directly.
        browserWindow.CoreWebView2.WebMessageReceived += OnMessageReceived;
        var container = new WindowContainer(browserWindow);
        WindowContainers.Add(container);
        return container;
    }

    /// <summary>
    /// <inheritdoc />
    /// </summary>
    public override IWindowContainer<WebView2> RemoveWindow(WebView2 browserWindow)
    {
        // The null-forgiving lookup assumes the window was added earlier; for an unknown window
        // the next line throws NullReferenceException.
        var container = WindowContainers.Find(w => w.Window == browserWindow)!;
        container.Window.CoreWebView2.WebMessageReceived -= OnMessageReceived;
        WindowContainers.Remove(container);
        return container;
    }

    /// <summary>
    /// <inheritdoc />
    /// </summary>
    public override IReadOnlyCollection<IWindowContainer<WebView2>> GetWindows()
    {
        // Copies the list first, so callers get a snapshot that later AddWindow or RemoveWindow
        // calls do not change.
        return WindowContainers.ToList().AsReadOnly();
    }

    /// <summary>
    /// Method to handle communication via WebMessage.
    /// </summary>
    /// <param name="sender">The CoreWebView2 that originated the message.</param>
    /// <param name="args">Additional event arguments.</param>
    private async void OnMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        var _sender = (CoreWebView2)sender!;
        // Maps the raw sender back to its registered container so the base class receives that
        // window's WindowId as the message origin.
        var container = WindowContainers.Find(w => w.Window.CoreWebView2 == _sender)!;
        var handled = await HandleReceivedMessage(args.WebMessageAsJson, _sender.Source, container.WindowId);
        // Only function requests get a reply; other message types, or an empty result, end the
        // handling here.
        if (handled.HasValue && handled.Value.MessageType == MessageType.FunctionRequest)
        {
            var response = handled.Value.Response;
            if (response != null)
            {
                try
                {
                    // The reply script is built for the sender's current Source.
                    var js = GetJavascriptPostScript(response, _sender.Source);
                    await _sender.ExecuteScriptAsync(js);
                }
                catch (Exception e)
                {
                    MsgDeliveryExceptionHandlers.OnResponseException(ExceptionHandler, response, e);
                }
            }
        }
    }

    private void SendEventInternal<T>(EventCallback<T> callback, Guid? originWindowId)
    {
        foreach (var container in WindowContainers)
        {
            // On the broadcast overload originWindowId is null, so no container matches and
            // isOrigin is false for every window.
            bool isOrigin = container.WindowId == originWindowId;
            WorkspaceApiEventMessage? msg = null;
            try
            {
                // The message is built separately for each window because its content depends on
                // isOrigin.
                msg = ConstructEventMessage(callback, isOrigin);
                var js = GetJavascriptPostScript(msg, container.Window.CoreWebView2.Source);
                // The returned task is not awaited, so the catch below sees only failures raised
                // before this call returns.
                container.Window.ExecuteScriptAsync(js);
            }
            catch (Exception e)
            {
                MsgDeliveryExceptionHandlers.OnEventException(ExceptionHandler, msg, e);
            }
        }
    }

    /// <summary>
    /// <inheritdoc />
    /// </summary>
    public override void SendEvent<T>(EventCallback<T> callback)
    {
        SendEventInternal(callback, null);
    }
    
    /// <summary>
    /// <inheritdoc />
    /// </summary>
    public override void SendEvent<T>(EventCallback<T> callback, Guid originWindowId)
    {
        SendEventInternal(callback, originWindowId);
    }

    /// <summary>
    /// Send request message to specific Windows instance.
    /// </summary>
    /// <param name="msg">Message to process.</param>
    protected override void SendRequestMessage(WorkspaceApiRequestMessageRaw msg)
    {
        try
        {
            // EmbeddedHostWindow is the window most recently passed to Connect.
            var js = GetJavascriptPostScript(msg, EmbeddedHostWindow!.CoreWebView2.Source);
            EmbeddedHostWindow.ExecuteScriptAsync(js);
        }
        catch (Exception e)
        {
            MsgDeliveryExceptionHandlers.OnRequestException(ExceptionHandler, msg, e);
        }
    }

    /// <summary>
    /// <inheritdoc />
    /// </summary>
    protected override void ExposeApi()
    {
        // Each pending connect request whose window is still registered gets an expose response
        // keyed by its message Id. Requests whose window has been removed are dropped when the
        // list is cleared.
        PendingConnectRequests.ForEach(r =>
        {
            var container = WindowContainers.Find(w => w.WindowId == r.WindowId);
            if (container != null)
            {
                WorkspaceApiResponseMessage? msg = null;
                try
                {
                    msg = ConstructExposeMessage(r.Message.Id);
                    var js = GetJavascriptPostScript(msg!, container.Window.CoreWebView2.Source);
                    container.Window.ExecuteScriptAsync(js);
                }
                catch (Exception e)
                {
                    MsgDeliveryExceptionHandlers.OnResponseException(ExceptionHandler, msg, e);
                }
            }
        });
        PendingConnectRequests.Clear();
    }

    /// <summary>
    /// <inheritdoc />
    /// </summary>
    public override Task<WorkspaceAPI> Connect(WebView2 window, Action<WorkspaceApiEventMessage> onEvent)
    {
        // Find and remove existing WebView2
        var index = WindowContainers.FindIndex(w => w.Window == window);
        // Reconnecting the same WebView2 unsubscribes and removes the old container first, so
        // AddWindow does not subscribe twice and the window gets a new WindowId.
        if (index != -1)
        {
            WindowContainers[index].Window.CoreWebView2.WebMessageReceived -= OnMessageReceived;
            WindowContainers.RemoveAt(index);
        }
        
        // Add new WebView2
        AddWindow(window);
        // Set before TryConnect so that SendRequestMessage can reach the host window during the
        // handshake.
        EmbeddedHostWindow = window;
        OnWsApiEvent = onEvent;
        
        // Connect
        return TryConnect(request =>
        {
            try
            {
                // Each connect request that TryConnect produces is posted into this same window.
                var js = GetJavascriptPostScript(request, window.CoreWebView2.Source);
                window.ExecuteScriptAsync(js);
            }
            catch (Exception e)
            {
                MsgDeliveryExceptionHandlers.OnRequestException(ExceptionHandler, request, e);
            }
        }, 10000);
    }
}
