/*
 * Wire shapes for the dispatcher protocol, serialized with Newtonsoft.Json. Events, requests and
 * responses carry the fixed scope string and a type tag from WorkspaceApiMessageTypes. Members
 * marked Required.Always must be present in the JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Brimeto.Connect.WorkspaceApi.Models
{
    public static class WorkspaceApiMessageTypes
    {
        public static readonly string EVENT = "event";
        public static readonly string REQUEST = "request";
        public static readonly string RESPONSE = "response";
    }

    public class WorkspaceApiMessage
    {
        public string Type;
        public string Api;
        public readonly string Scope = "Brimeto.dispatcher.v1";
    }

    public class EventOrigin
    {
        public bool? IsSelf;
    }

    public class EventPayload
    {
        public JToken Data;
        public EventOrigin Origin;
    }

    /// <summary>
    /// An incoming event: Event names it, and Data wraps the raw JSON payload with an optional
    /// IsSelf origin flag.
    /// </summary>
    public class WorkspaceApiEventMessage
    {
        [JsonProperty(Required = Required.Always)]
        public readonly string Type = WorkspaceApiMessageTypes.EVENT;

        [JsonProperty(Required = Required.Always)]
        public readonly string Scope = "Brimeto.dispatcher.v1";

        [JsonProperty(Required = Required.Always)]
        public string Event;

        public EventPayload Data;
    }

    public class WorkspaceApiRequestMessageBase : WorkspaceApiMessage
    {
        [JsonProperty(Required = Required.Always)]
        public readonly string Type = WorkspaceApiMessageTypes.REQUEST;

        [JsonProperty(Required = Required.Always)]
        public int Id;

        [JsonProperty(Required = Required.Always)]
        public string Api;
    }

    /// <summary>
    /// Raw requests accept arguments of any type, and CreateRequestMessage uses them for proxied
    /// calls. The string-only variant below carries the connect handshake. Both default Args to an
    /// empty array, so a call with no arguments sends [] rather than null.
    /// </summary>
    public class WorkspaceApiRequestMessageRaw : WorkspaceApiRequestMessageBase
    {
        public object[] Args = { };
    }

    public class WorkspaceApiRequestMessage : WorkspaceApiRequestMessageBase
    {
        public string[] Args = { };
    }

    /// <summary>
    /// HandleFunctionResponse treats any non-null Error as failure, whatever Result holds.
    /// </summary>
    public class WorkspaceApiResponseMessage : WorkspaceApiMessage
    {
        [JsonProperty(Required = Required.Always)]
        public readonly string Type = WorkspaceApiMessageTypes.RESPONSE;

        [JsonProperty(Required = Required.Always)]
        public int Id;

        [JsonProperty(Required = Required.Always)]
        public string Api;

        public object Result;

        public object Error;
    }
}
