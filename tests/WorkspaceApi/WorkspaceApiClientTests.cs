/*
 * Tests a Workspace API client by running it against an in-memory page that records what is posted
 * to it and can be made to throw. PageClient sends the connect request and later requests to that
 * page, and takes answers from the test through FromPage as if they came from the page's origin
 * and window. ConnectAsync does the handshake: it reads the single connect request, answers it
 * with the same id, and declares only embed.setTokens. Each test then makes calls, answers them by
 * id, and checks task results, overload choice, events and what the RecordingHandler collects.
 */
using System.Text.RegularExpressions;
using Brimeto.Connect.WorkspaceApi;
using Brimeto.Connect.WorkspaceApi.APIs;
using Brimeto.Connect.WorkspaceApi.EmbedAPIs;
using Brimeto.Connect.WorkspaceApi.Exceptions;
using Brimeto.Connect.WorkspaceApi.Interfaces;
using Brimeto.Connect.WorkspaceApi.Models;
using Brimeto.Connect.WorkspaceApi.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimeto.Tests.WorkspaceApi
{
    /// <summary>The embedded page: it keeps the messages posted to it; a failing page throws on post.</summary>
    public class PageWindow : IWindowContainer<PageWindow>
    {
        public readonly List<JObject> Received = new List<JObject>();
        public bool Fails;
        public PageWindow Window => this;
        public Guid WindowId { get; } = Guid.NewGuid();
        public const string Origin = "https://page.test";

        public void Post(string script)
        {
            // The throw comes before anything is recorded, so a failing page keeps Received
            // unchanged; the last test relies on this when it expects exactly one request after a
            // retry.
            if (Fails) throw new IOException("page gone");
            // The lazy group takes the text between the backticks of the first JSON.parse call in
            // the script, which is the message the client serialized.
            var json = Regex.Match(script, @"JSON\.parse\(`(.*?)`\);").Groups[1].Value;
            Received.Add(JObject.Parse(json));
        }
    }

    /// <summary>A client over one page, wired the way the WebView2 client wires its browser window.</summary>
    public class PageClient : WorkspaceAPIClient<PageWindow>
    {
        private PageWindow page;

        public override Task<WorkspaceAPI> Connect(PageWindow window, Action<WorkspaceApiEventMessage> onEvent)
        {
            // The page is kept so SendRequestMessage, FromPage and GetWindows can reach it after
            // Connect returns.
            page = EmbeddedHostWindow = window;
            OnWsApiEvent = onEvent;
            // The connect request is posted straight to the window rather than through
            // SendRequestMessage, so a throwing page fails the Connect task itself instead of
            // reaching the exception handler.
            return TryConnect(request => window.Post(GetJavascriptPostScript(request, PageWindow.Origin)));
        }

        /// <summary>
        /// The anonymous object becomes JSON and is passed with the page's origin and window id;
        /// the result is null for a message the client does not handle.
        /// </summary>
        public Task<HandledMessage?> FromPage(object message) =>
            HandleReceivedMessage(JObject.FromObject(message).ToString(), PageWindow.Origin, page.WindowId);

        protected override void SendRequestMessage(WorkspaceApiRequestMessageRaw msg)
        {
            // A throwing page is passed, together with the request, to
            // MsgDeliveryExceptionHandlers; the tests then expect a
            // FailedToDeliverApiRequestException on the handler, not a throw to the caller.
            try { page.Post(GetJavascriptPostScript(msg, PageWindow.Origin)); }
            catch (Exception e) { MsgDeliveryExceptionHandlers.OnRequestException(ExceptionHandler, msg, e); }
        }

        /// <summary>
        /// Every page is its own container, so adding and removing hand back the same object, and
        /// GetWindows reports only the connected page.
        /// </summary>
        public override IWindowContainer<PageWindow> AddWindow(PageWindow window) => window;
        public override IWindowContainer<PageWindow> RemoveWindow(PageWindow window) => window;
        public override IReadOnlyCollection<IWindowContainer<PageWindow>> GetWindows() => new[] { page };
        protected override void ExposeApi() { }
        public override void SendEvent<T>(EventCallback<T> callback) { }
        public override void SendEvent<T>(EventCallback<T> callback, Guid originWindowId) { }
    }

    public enum Storey { Ground, First }

    public record Spot(double X, double Y);

    /// <summary>The host's embed functions as the page calls them, with overloads the call is resolved among.</summary>
    public class HostEmbed : IEmbedApi
    {
        public PageClient Client;
        public Guid Caller;

        public Task<bool> ConfigFileExplorer(ExplorerEmbedProperties config) => Task.FromResult(true);
        public Task<bool> Init3DViewer(Viewer3DEmbedProperties config) => Task.FromResult(true);
        public Task<bool> InitFileExplorer(ExplorerEmbedProperties config) => Task.FromResult(true);
        public Task<bool> InitProjectList(ProjectEmbedProperties config) => Task.FromResult(true);

        public async Task<bool> SetTokens(EmbedSession data)
        {
            // The caller window is read before the Task.Yield; the overload test expects it to
            // equal the page's WindowId.
            Caller = Client.GetCallerWindow();
            await Task.Yield();
            return true;
        }

        /// <summary>
        /// With one argument the call resolves to Pick(int), with two to Pick(int, int), giving
        /// "count 3" and "count 3 extra 4".
        /// </summary>
        public Task<string> Pick(int count, int extra) => Task.FromResult($"count {count} extra {extra}");
        public Task<string> Pick(int count) => Task.FromResult($"count {count}");
        /// <summary>
        /// Spot has no parameterless constructor, so an object argument falls through to
        /// Place(string) and arrives as its JSON text.
        /// </summary>
        public Task<string> Place(Spot spot) => Task.FromResult($"spot {spot}");
        public Task<string> Place(string text) => Task.FromResult($"text {text}");
        /// <summary>
        /// "First" names a Storey member and binds here; "Roof" names none and goes on to
        /// Level(string).
        /// </summary>
        public Task<string> Level(Storey storey) => Task.FromResult($"storey {storey}");
        public Task<string> Level(string name) => Task.FromResult($"name {name}");
    }

    public class RecordingHandler : IWorkspaceApiExceptionHandler
    {
        public readonly List<Exception> Seen = new List<Exception>();
        public void OnException(Exception e) => Seen.Add(e);
    }

    public class WorkspaceApiClientTests
    {
        /// <summary>
        /// Every message the test sends carries this scope; a message without it is ignored by the
        /// client.
        /// </summary>
        private const string Scope = "Brimeto.dispatcher.v1";

        private static async Task<(PageClient, PageWindow, WorkspaceAPI, RecordingHandler, List<WorkspaceApiEventMessage>)> ConnectAsync()
        {
            var page = new PageWindow();
            var handler = new RecordingHandler();
            var events = new List<WorkspaceApiEventMessage>();
            var client = new PageClient { ExceptionHandler = handler };
            // Connect is not awaited yet, because its task completes only after the page answers
            // the connect request.
            var connecting = client.Connect(page, events.Add);

            // Single checks that connecting posted exactly one message.
            var request = page.Received.Single();
            Assert.Equal(".connect_api_client_v1", (string)request["api"]);
            // The answer must repeat the request's id; its result lists embed.setTokens as the
            // only embed function the page provides.
            await client.FromPage(new
            {
                type = "response", scope = Scope, id = (int)request["id"], api = ".connect_api_client_v1",
                result = new { embed = new { setTokens = ".api_function_v1" } }
            });
            return (client, page, await connecting, handler, events);
        }

        [Fact]
        public async Task A_call_is_posted_to_the_page_and_its_answer_completes_the_task()
        {
            var (client, page, api, handler, _) = await ConnectAsync();

            var call = api.Embed.SetTokens(new EmbedSession { AccessToken = "token-1" });
            var request = page.Received.Last();
            Assert.Equal("request", (string)request["type"]);
            Assert.Equal("embed.setTokens", (string)request["api"]);
            Assert.Equal("token-1", (string)request["args"][0]["accessToken"]);
            // The call stays pending until a response with its id arrives.
            Assert.False(call.IsCompleted);

            await client.FromPage(new { type = "response", scope = Scope, id = (int)request["id"], api = "embed.setTokens", result = true });
            Assert.True(await call);
            Assert.Empty(handler.Seen);
            // a function the page did not declare is refused before anything is sent
            Assert.IsType<NotImplementedException>(Record.Exception(() => { api.Embed.InitProjectList(new ProjectEmbedProperties()); }));
        }

        [Fact]
        public async Task An_error_answer_fails_the_call_and_an_answer_without_a_boolean_completes_it()
        {
            var (client, page, api, handler, _) = await ConnectAsync();

            var refused = api.Embed.SetTokens(new EmbedSession());
            await client.FromPage(new { type = "response", scope = Scope, id = (int)page.Received.Last()["id"], api = "embed.setTokens", error = "denied" });
            // WaitAsync bounds the wait so a task that never completes fails the test after five
            // seconds instead of hanging it; the error text "denied" comes back as the inner
            // exception's message.
            var error = await Assert.ThrowsAsync<ApiExecutionFailedException>(() => refused.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal("denied", error.InnerException.Message);

            var done = api.Embed.SetTokens(new EmbedSession());
            // The result is an object rather than a boolean, yet the call still completes with
            // true.
            await client.FromPage(new { type = "response", scope = Scope, id = (int)page.Received.Last()["id"], api = "embed.setTokens", result = new { tokens = 2 } });
            Assert.True(await done.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Empty(handler.Seen);
        }

        [Fact]
        public async Task A_call_from_the_page_runs_the_overload_that_fits_it_and_knows_its_window()
        {
            var (client, page, _, handler, _) = await ConnectAsync();
            var host = new HostEmbed { Client = client };
            client.Api = new WorkspaceAPI { Embed = host };
            // Each request from the page gets the next id, 101, 102 and so on, so no two answers
            // share one.
            int id = 100;
            async Task<WorkspaceApiResponseMessage> Call(string api, params object[] args) =>
                (await client.FromPage(new { type = "request", scope = Scope, id = ++id, api, args })).Value.Response;

            Assert.Null((await Call("embed.setTokens", new { accessToken = "t" })).Error);
            Assert.Equal(page.WindowId, host.Caller);
            Assert.Equal("count 3", (await Call("embed.pick", 3)).Result);
            Assert.Equal("count 3 extra 4", (await Call("embed.pick", 3, 4)).Result);
            // a type without a parameterless constructor, or a name no enum member has, passes the call to the next overload
            Assert.Equal("text {\"x\":1,\"y\":2}", (await Call("embed.place", new { x = 1, y = 2 })).Result);
            Assert.Equal("name Roof", (await Call("embed.level", "Roof")).Result);
            Assert.Equal("storey First", (await Call("embed.level", "First")).Result);
            Assert.Empty(handler.Seen);
        }

        [Fact]
        public async Task An_event_message_reaches_its_subscriber()
        {
            var (client, _, _, _, events) = await ConnectAsync();

            // Data is nested twice: the outer data becomes evt.Data and the inner one
            // evt.Data.Data, which holds the action.
            var handled = await client.FromPage(new { type = "event", scope = Scope, @event = CallbackEvent.Embed.OnAction, data = new { data = new { action = "open" } } });

            Assert.Equal(MessageType.Event, handled.Value.MessageType);
            var evt = Assert.Single(events);
            Assert.Equal(CallbackEvent.Embed.OnAction, evt.Event);
            Assert.Equal("open", (string)evt.Data.Data["action"]);
        }

        [Fact]
        public async Task Failed_deliveries_and_unknown_messages_reach_the_exception_handler()
        {
            var (client, page, api, handler, _) = await ConnectAsync();
            page.Fails = true;

            // The task is discarded because a failed delivery is reported to the handler, not
            // thrown to the caller.
            _ = api.Embed.SetTokens(new EmbedSession());
            Assert.IsType<FailedToDeliverApiRequestException>(Assert.Single(handler.Seen));

            // An unknown type in the dispatcher scope returns null and adds a second exception to
            // the handler.
            Assert.Null(await client.FromPage(new { type = "gossip", scope = Scope }));
            Assert.Equal(2, handler.Seen.Count);
            // a message without the dispatcher scope is not a Workspace API message and is ignored
            Assert.Null(await client.FromPage(new { type = "event" }));
            Assert.Equal(2, handler.Seen.Count);
        }

        [Fact]
        public async Task A_connect_whose_request_cannot_be_posted_fails_and_can_be_tried_again()
        {
            var page = new PageWindow { Fails = true };
            var client = new PageClient();

            // The post fails inside TryConnect, so the IOException comes out of the Connect task.
            await Assert.ThrowsAsync<IOException>(() => client.Connect(page, _ => { }).WaitAsync(TimeSpan.FromSeconds(5)));

            page.Fails = false;
            // The retry is not awaited because nothing answers it; only the new connect request is
            // checked, and Single shows that the failed attempt left nothing behind.
            _ = client.Connect(page, _ => { });
            Assert.Equal(".connect_api_client_v1", (string)page.Received.Single()["api"]);
        }
    }
}
