/*
 * Base for proxy APIs that turn method calls into function-call records. A call packs its name,
 * its arguments and a new completion source into a FuncCallProps. That record goes to the
 * onFunctionCall callback, and the caller awaits the source. Function names are built as
 * "prefix.camelCase" and checked case-insensitively against the list passed in at construction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimeto.Connect.WorkspaceApi.Exceptions;

namespace Brimeto.Connect.WorkspaceApi.EmbedAPIs
{
    internal readonly struct FuncCallProps
    {
        public FuncCallProps(string funcName, List<object> args, TaskCompletionSource<bool> source)
        {
            FuncName = funcName;
            Args = args;
            TaskSource = source;
        }

        public string FuncName { get; }
        public List<object> Args { get; }

        public TaskCompletionSource<bool> TaskSource { get; }

        public override string ToString()
        {
            return $"({FuncName}, {Args})";
        }
    }

    abstract class ApiBase
    {
        protected readonly string ApiPrefix;
        protected readonly List<string> DefinedFunctions;

        protected EventHandler<object> FunctionResolver;

        protected Action<FuncCallProps> OnFunctionCall { get; }

        public ApiBase(
            string apiPrefix,
            Action<FuncCallProps> onFunctionCall,
            List<string> definedFunctions
            ) {
            ApiPrefix = apiPrefix;
            OnFunctionCall = onFunctionCall;
            DefinedFunctions = definedFunctions;
        }

        /// <summary>
        /// Both sides are lowered before comparing, so "Embed.GetUser" matches a defined
        /// "embed.getuser".
        /// </summary>
        protected bool IsDefined(string funcName)
        {
            return DefinedFunctions.Exists(f => f.ToLower() == funcName.ToLower());
        }

        /// <summary>
        /// Lowers only the first character and prepends the prefix: with prefix "embed",
        /// "GetProjects" becomes "embed.getProjects". An empty string makes the index throw.
        /// </summary>
        protected string GetWsApiMethodName(string methodInPascalCase)
        {
            var firstChar = methodInPascalCase[0].ToString().ToLower();

            return $"{ApiPrefix}.{firstChar}{methodInPascalCase.Substring(1)}";
        }

        /// <summary>
        /// The completion source travels inside the props given to OnFunctionCall. It is also
        /// completed with true when FunctionResolver is raised.
        /// </summary>
        protected TaskCompletionSource<bool> ListenCompletion(string funcName, List<object> functionArgs)
        {
            var completionSource = new TaskCompletionSource<bool>();

            var props = new FuncCallProps(funcName, functionArgs, completionSource);

            OnFunctionCall(props);

            FunctionResolver += (sender, args) =>
            {
                // after this operation, continue to operation after await in the calling function
                completionSource.SetResult(true);
            };

            return completionSource;
        }
    }
}
