/*
 * Window-typed client that runs a connect handshake, then proxies embed calls as numbered request
 * messages and resolves them from responses. TryConnect dispatches a connect request every two
 * seconds until ConstructApiProxy sees a reply or the timeout passes. The keys under the reply's
 * result.embed become the defined embed functions, and the returned task completes with a
 * WorkspaceAPI. Calls on that API reach CreateRequestMessage, which stores the caller's completion
 * source under a fresh id before sending; HandleFunctionResponse later completes and removes it.
 * IsConnectResponseReceived is shared state: null means idle, false means waiting, and true means
 * a reply arrived.
 */
using Brimeto.Connect.WorkspaceApi.Utils;
using Brimeto.Connect.WorkspaceApi.Models;
using Brimeto.Connect.WorkspaceApi.Interfaces;
using Brimeto.Connect.WorkspaceApi.EmbedAPIs;
using Brimeto.Connect.WorkspaceApi.APIs;
using Brimeto.Connect.WorkspaceApi.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimeto.Connect.WorkspaceApi
{
    public abstract class WorkspaceAPIClient<WindowType>: WorkspaceAPIClient
    {
        public abstract Task<WorkspaceAPI> Connect(WindowType window, Action<WorkspaceApiEventMessage> OnEvent);
        public abstract IWindowContainer<WindowType> AddWindow(WindowType window);
        public abstract IWindowContainer<WindowType> RemoveWindow(WindowType window);
        public abstract IReadOnlyCollection<IWindowContainer<WindowType>> GetWindows();

        private int RequestId { get; set; }
        /// <summary>
        /// One counter serves both connect attempts and function calls, so ids are unique across
        /// both; the first id is 1.
        /// </summary>
        private int GetNextRequestId()
        {
            RequestId += 1;
            return RequestId;
        }

        /// <summary>
        /// The pending entry is registered before sending, so a response that comes right back
        /// finds its id. Example: with RequestId at 4, the message gets id 5 and
        /// PendingRequestMessages[5] holds the caller's TaskSource. Add throws if the id is already
        /// pending.
        /// </summary>
        private void CreateRequestMessage(FuncCallProps args)
        {
            var wsApiMsgRaw = new WorkspaceApiRequestMessageRaw
            {
                Id = GetNextRequestId(),
                Api = args.FuncName,
                Args = args.Args.ToArray(),
            };

            var pendingRequestMsg = new PendingRequestMessage
            {
                RequestId = wsApiMsgRaw.Id,
                TaskSource = args.TaskSource
            };

            PendingRequestMessages.Add(wsApiMsgRaw.Id, pendingRequestMsg);

            SendRequestMessage(wsApiMsgRaw);
        }

        protected Action<WorkspaceApiEventMessage> OnWsApiEvent { get; set; }

        // this is currently the parent window hosting the embed.

        //property getter/setter need to be placed here in order for AddWindow to access these before Connect() method got invoked
        protected WindowType EmbeddedHostWindow { get; set; }

        /// <summary>
        /// A new source is made on each TryConnect call. ConstructApiProxy completes it with the
        /// proxy, or the timeout or a faulted send loop fails it.
        /// </summary>
        private TaskCompletionSource<WorkspaceAPI> EmbedApiCompletionSource { get; set; }

        private bool? IsConnectResponseReceived { get; set; }

        private async Task SendConnectRequestAsync(Action<WorkspaceApiRequestMessage> dispatchConnectRequest, int timeoutMs)
        {
            // The deadline is checked only after each 2-second wait, so the timeout is reported at
            // a wait boundary, up to about 2 seconds after timeoutMs.
            var timeoutAt = DateTime.UtcNow + TimeSpan.FromMilliseconds(timeoutMs);

            IsConnectResponseReceived = false;

            var attemptCounter = 1;
            while (!IsConnectResponseReceived.Value)
            {
                var connectMsg = new WorkspaceApiRequestMessage
                {
                    Id = GetNextRequestId(),
                    Api = ".connect_api_client_v1",
                };

                // Each attempt gets a new id; sending repeats until a reply sets the flag to true.
                dispatchConnectRequest.Invoke(connectMsg);

                await Task.Delay(2000);

                // ConstructApiProxy sets the flag to true during the wait, and that ends the loop
                // here.
                if (IsConnectResponseReceived.Value)
                {
                    break;
                }

                if (DateTime.UtcNow > timeoutAt)
                {
                    EmbedApiCompletionSource.SetException(new ConnectTimeoutException());

                    break;
                }

                attemptCounter++;
            }

            // Resetting to null, after a reply or a timeout, lets TryConnect be called again.
            IsConnectResponseReceived = null;

        }
        protected internal Task<WorkspaceAPI> TryConnect(Action<WorkspaceApiRequestMessage> dispatchConnectRequest, int timeoutMs = 10000)
        {

            // A non-null flag means an earlier handshake loop is still running. Throwing here
            // keeps two loops from sharing one completion source.
            if (IsConnectResponseReceived.HasValue)
            {
                // .connect_api_client_v1 call has already been invoked and waiting for response.
                // Re-Invoking Connect() when there's already a pending Connect() request is not allowed.
                throw new InvalidOperationException(
                    "Connect() invocation still pending. " +
                    "Cannot re-invoke the method before previous execution has completed.");
            }

            EmbedApiCompletionSource = new TaskCompletionSource<WorkspaceAPI>();

            // send connect message to intermidiary, try the request until the response is received
            var completionSource = EmbedApiCompletionSource;
            // The local copy ties the continuation to this attempt's source. The continuation runs
            // only when the send loop faults, e.g. when dispatchConnectRequest throws.
            // TrySetException does not throw if the source has already been completed.
            SendConnectRequestAsync(dispatchConnectRequest, timeoutMs).ContinueWith(t =>
            {
                IsConnectResponseReceived = null;
                completionSource.TrySetException(t.Exception.InnerExceptions);
            }, TaskContinuationOptions.OnlyOnFaulted);

            return EmbedApiCompletionSource.Task;
        }

        protected override void ConstructApiProxy(string messageJson)
        {
            // Only a reply arriving while the flag is false is used. Replies when idle (null) or
            // after one was taken (true) are ignored, so answers to repeated attempts do nothing.
            if (IsConnectResponseReceived != false)
            {
                return;
            }

            IsConnectResponseReceived = true;

            // grab the public methods exposed by the embed
            var resultObj = JsonConvert.DeserializeObject<JObject>(messageJson);
            // The reply must look like {result:{embed:{...}}}. Each property name under embed
            // becomes a defined function, e.g. the key getProjects yields "embed.getProjects".
            var embedObj = (JObject)resultObj["result"]["embed"];

            var definedFuncs = embedObj.Properties().Select(p => $"embed.{p.Name}").ToList();

            // i.e., embed
            var embedApi = new EmbedApi(
                (FuncCallProps args) => CreateRequestMessage(args),
                definedFuncs);

            var wsApi = new WorkspaceAPI()
            {
                Embed = embedApi,
            };

            EmbedApiCompletionSource.SetResult(wsApi);
        }

        private Dictionary<int, PendingRequestMessage> PendingRequestMessages { get; set; } = new Dictionary<int, PendingRequestMessage>();

        /// <summary>
        /// Completes the caller's pending task for the response id and removes the entry: an error
        /// fails the task, and a result that is no boolean completes it with true. An unknown id
        /// makes the indexer throw KeyNotFoundException.
        /// </summary>
        protected override void HandleFunctionResponse(string messageJson)
        {
            var responseMessage = JsonConvert.DeserializeObject<WorkspaceApiResponseMessage>(messageJson);
            var requestId = responseMessage.Id;
            var response = responseMessage.Result;

            var pendingReqMsg = PendingRequestMessages[requestId];

            if (responseMessage.Error != null)
            {
                pendingReqMsg.TaskSource.SetException(new ApiExecutionFailedException(responseMessage.Api, new Exception(responseMessage.Error.ToString())));
            }
            else
            {
                // Example: a Result of false completes the task with false, while null completes
                // it with true.
                pendingReqMsg.TaskSource.SetResult(response as bool? ?? true);
            }

            // Removal comes after completion, so a second response with the same id hits the
            // indexer's KeyNotFoundException.
            PendingRequestMessages.Remove(requestId);
        }

        protected override void HandleEventMessage(string messageJson)
        {
            // Events are parsed only when a listener is set. A message without the Required.Always
            // members makes DeserializeObject throw.
            if (OnWsApiEvent != null)
            {
                var evtMsg = JsonConvert.DeserializeObject<WorkspaceApiEventMessage>(messageJson);

                OnWsApiEvent.Invoke(evtMsg);
            }
            
        }
    }
}
