/*
 * Exposes the embed commands as tasks. Each public method builds a command name with
 * GetWsApiMethodName, throws NotImplementedException when IsDefined rejects that name, and
 * otherwise sends its single argument through ListenCompletion and returns the Task of the object
 * it gives back. The constructor fixes "embed" as the ApiBase name and hands over the call
 * callback and the list of defined function names.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimeto.Connect.WorkspaceApi.APIs;

namespace Brimeto.Connect.WorkspaceApi.EmbedAPIs
{
    internal class EmbedApi : ApiBase, IEmbedApi, IEmbedApiInternal
    {
        /// <summary>
        /// The onFunctionCall callback and definedFunctions list go straight to ApiBase; this class
        /// keeps no state of its own.
        /// </summary>
        public EmbedApi(Action<FuncCallProps> onFunctionCall, List<string> definedFunctions)
        : base("embed", onFunctionCall, definedFunctions) { }

        public Task<bool> ConfigFileExplorer(ExplorerEmbedProperties config)
        {
            var apiName = GetWsApiMethodName("ConfigFileExplorer");
            
            // The check runs before any task exists and the method is not async, so an undefined
            // command throws at the call itself rather than when the task is awaited.
            if (!IsDefined(apiName))
            {
                throw new NotImplementedException();
            }

            return ListenCompletion(apiName, new List<object> { config }).Task;
        }

        public Task<bool> Init3DViewer(Viewer3DEmbedProperties config)
        {
            var apiName = GetWsApiMethodName("Init3DViewer");
            if (!IsDefined(apiName))
            {
                throw new NotImplementedException();
            }

            return ListenCompletion(apiName, new List<object> { config }).Task;
        }

        public Task<bool> InitFileExplorer(ExplorerEmbedProperties config)
        {
            var apiName = GetWsApiMethodName("InitFileExplorer");
            if (!IsDefined(apiName))
            {
                throw new NotImplementedException();
            }

            return ListenCompletion(apiName, new List<object> { config }).Task;
        }

        public Task<bool> InitProjectList(ProjectEmbedProperties config)
        {
            var apiName = GetWsApiMethodName("InitProjectList");
            if (!IsDefined(apiName))
            {
                throw new NotImplementedException();
            }

            return ListenCompletion(apiName, new List<object> { config }).Task;
        }

        public Task<bool> SetTokens(EmbedSession data)
        {
            var apiName = GetWsApiMethodName("SetTokens");
            if (!IsDefined(apiName))
            {
                throw new NotImplementedException();
            }

            return ListenCompletion(apiName, new List<object> { data }).Task;
        }
    }
}
