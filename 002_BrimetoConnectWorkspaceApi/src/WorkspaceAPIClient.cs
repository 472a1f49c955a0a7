using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Brimeto.Connect.WorkspaceApi.APIs;
using Brimeto.Connect.WorkspaceApi.Exceptions;
using Brimeto.Connect.WorkspaceApi.Models;
using Brimeto.Connect.WorkspaceApi.Utils;


namespace Brimeto.Connect.WorkspaceApi
{
    /// <summary>
    /// API client class. Should be extended by client applications in a Workspace API connection (e.g. views).
    /// </summary>
    public abstract class WorkspaceAPIClient
    {

        #region properties

        /// <summary>
        /// Custom log event. If set, will be called for all intercepted Workspace API messages
        /// </summary>
        public event EventHandler<WorkspaceEventLog> EventLogger;

        /// <summary>
        /// Must be set at app startup to a custom WorkspaceApi handler class that implements interface IWorkspaceApiExceptionHandler.
        /// </summary>
        public IWorkspaceApiExceptionHandler ExceptionHandler { get; set; }

        /// <summary>
        /// Set this property to an implementation of WorkspaceApi.APIs 
        /// before opening an API connection, to define the API that this host will expose in the connection.
        /// </summary>
        public WorkspaceAPI Api
        {
            get
            {
                return _api;
            }
            set
            {
                _api = value;
                // Every assignment calls ExposeApi, including setting the same value again or
                // setting null, so the subclass must handle repeated calls.
                ExposeApi();
            }
        }

        #endregion
        #region generic

        /// <summary>
        /// Custom serialization rules for the outgoing Json API messages    
        /// </summary>
        internal readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        // json serializer that uses our custom serialization settings
            private JsonSerializer CustomSerializer { get; }


        protected internal readonly List<PendingConnectRequest> PendingConnectRequests = new List<PendingConnectRequest>();

        // ties a WorkspaceApi function signature (defined by the name of the Api.method) to the window we received the API call from
        // in other words we log all controller functions that have been called through WorkspaceAPI and map them to the sender's window id
        private readonly Dictionary<string, Guid> CallerWindowLog = new Dictionary<string, Guid>();


        /// <summary>
        /// Constructs a client application to Workspace API.
        /// </summary>
        public WorkspaceAPIClient()
        {
            CustomSerializer = JsonSerializer.Create(jsonSerializerSettings);
        }

        /// <summary>
        /// Returns all non-getter/non-setter methods defined by the concrete class that are defined by interfaces. 
        /// </summary>
        private List<string> GetMethodJsonNames(object apiClass)
        {
            MethodInfo[] methods = apiClass.GetType().GetMethods();
            List<string> methodNames = new List<string>();
            foreach (MethodInfo m in methods)
            {
                if (IsInterfaceMember(apiClass, m.Name))
                {
                    methodNames.Add(CaseConverter.PascalToCamelCase(m.Name));
                }
            }
            // Names here are already camelCased. The accessor prefixes get_/set_ are lowercase, so
            // the case conversion leaves them unchanged and this filter still removes them.
            return methodNames.Where((m) => !m.StartsWith("get_") && !m.StartsWith("set_")).ToList();
        }


        /// <summary>
        /// Returns all non-method properties defined by the concrete class that are defined by interfaces. 
        /// </summary>
        private List<string> GetPrimitiveValues(object apiClass)
        {
            PropertyInfo[] methods = apiClass.GetType().GetProperties();
            List<string> methodNames = new List<string>();
            foreach (PropertyInfo m in methods)
            {
                if (IsInterfaceMember(apiClass, m.Name))
                {
                    methodNames.Add(CaseConverter.PascalToCamelCase(m.Name));
                }
            }
            return methodNames.ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Guid GetCallerWindow()
        {
            // Frame 1 is the method that called this one. NoInlining keeps this method as its own
            // frame, so frame 1 stays the API method even when the JIT could inline it.
            MethodBase method = new StackTrace().GetFrame(1).GetMethod();
            Type parentType = method.ReflectedType;
            string methodName = method.Name;
            // An async API method runs in the compiler's state machine "<Method>d__N", nested in its class.
            if (typeof(IAsyncStateMachine).IsAssignableFrom(parentType))
            {
                methodName = parentType.Name.Substring(1, parentType.Name.IndexOf('>') - 1);
                parentType = parentType.DeclaringType;
            }
            List<Type> interfaces = parentType.GetInterfaces().ToList();
            // The controller name is the WorkspaceAPI property whose type name matches one of the
            // caller class's interfaces. If no property matches, Find returns null and reading
            // Name throws.
            String controllerClassName = CaseConverter.PascalToCamelCase(typeof(Brimeto.Connect.WorkspaceApi.APIs.WorkspaceAPI).GetProperties().ToList().Find(p =>
            {
                string p_type = p.PropertyType.Name;
                if (interfaces.Find(i => i.Name == p_type) != null) return true;
                return false;
            }
                ).Name);
            String controllerFunctionName = CaseConverter.PascalToCamelCase(methodName);
            var signature = $"{controllerClassName}.{controllerFunctionName}";
            // This throws KeyNotFoundException unless a request for this exact
            // "controller.function" path was handled first. HandleRequestMessage records the raw
            // Api string, so the host must send it in the same camelCase form.
            return CallerWindowLog[signature];
        }

        internal WorkspaceApiRequestMessage ParseRequestMessage(string messageJson)
        {
            WorkspaceApiRequestMessageRaw rawRequestMessage = JsonConvert.DeserializeObject<WorkspaceApiRequestMessageRaw>(messageJson);

            // serialize all request arguments to strings if not primitive             
            string[] convertedArgs = rawRequestMessage.Args.Select((a) =>
            {
                if (a == null) return null;
                // this object was a string originally and therefore should not be serialized here
                if (a.GetType() == typeof(string)) return a as string;
                return JsonConvert.SerializeObject(a);
            }).ToArray();

            return new WorkspaceApiRequestMessage { Api = rawRequestMessage.Api, Id = rawRequestMessage.Id, Args = convertedArgs };
        }

        internal string SerializeMessage(WorkspaceApiEventMessage msg)
        {
            return JsonConvert.SerializeObject(msg, jsonSerializerSettings);
        }

        internal string SerializeMessage(WorkspaceApiRequestMessage msg)
        {
            return JsonConvert.SerializeObject(msg, jsonSerializerSettings);
        }

        internal string SerializeMessage(WorkspaceApiMessage msg)
        {
            return JsonConvert.SerializeObject(msg, jsonSerializerSettings);
        }
        #endregion
        #region methodResolution   
        // returns true if the method/property is defined by an interface (or in some interface's inheritance chain)
        private bool IsInterfaceMember(object classObject, string memberName)
        {
            bool test = classObject.GetType().GetInterfaces().Any(i => i.GetMember(memberName).Any());
            return test;
        }

        // tests if a type is a known primitive type or not
        private bool IsPrimitiveType(Type t)
        {
            return t.IsPrimitive || t == typeof(Decimal) || t == typeof(String);
        }

        // tests if a type is a nullable primitive type (e.g. int? is not a primitive)
        private bool IsNullablePrimitiveType(Type t)
        {
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return t.GetGenericArguments().Any(x => x.IsValueType && x.IsPrimitive);
            }

            return false;
        }

        // tests if a type is an nullable enum
        private bool IsNullableEnum(Type t)
        {
            Type u = Nullable.GetUnderlyingType(t);
            return (u != null) && u.IsEnum;
        }

        private bool InstanceCanBePopulatedFromJson(JToken jsonToken, object objInstance)
        {
            // An array can only fill an IEnumerable instance. For an object, every JSON key must
            // map to an existing PascalCase property, so that a look-alike overload's parameter
            // type is rejected instead of being partly filled.
            if (jsonToken.Type == JTokenType.Array && !typeof(System.Collections.IEnumerable).IsAssignableFrom(objInstance.GetType())) return false;

            if (jsonToken.Type == JTokenType.Object)
            {
                var jsonObj = (JObject)jsonToken;
                var jsonPropNames = jsonObj.Properties().ToList();
                foreach (var jsonPropName in jsonPropNames)
                {                 
                    var propCsharpStyleName = CaseConverter.CamelToPascalCase(jsonPropName.Name);
                    if (objInstance.GetType().GetProperty(propCsharpStyleName) == null) return false;
                }
            }

            return true;
        }

        // produces an enum from a string representation
        private object ParseEnum(string arg, Type argType)
        {
            object argAsEnum = null;
            var enumJsonConvertAttribute = (JsonConverterAttribute)argType.GetCustomAttribute(typeof(JsonConverterAttribute));

            // if this enum doesn't have a proper json converter defined, assume we are using the c#-style enum scheme
            if (enumJsonConvertAttribute != null && enumJsonConvertAttribute.ConverterType == typeof(Newtonsoft.Json.Converters.StringEnumConverter))
            {
                var enumNames = Enum.GetNames(argType);
                foreach (var enumName in enumNames)
                {

                    var memberAttr = (EnumMemberAttribute[])argType
                                .GetField(enumName)
                                .GetCustomAttributes(typeof(EnumMemberAttribute), true);

                    // Single throws if a member of a StringEnumConverter enum lacks exactly one
                    // EnumMember attribute. If no value matches, argAsEnum stays null.
                    if (memberAttr.Single().Value == arg)
                    {

                        argAsEnum = Enum.Parse(argType, enumName);
                        break;
                    }
                }
            }
            else
            {
                // fallback to just parsing the enum as-is
                argAsEnum = Enum.Parse(argType, arg);
            }

            return argAsEnum;
        }

        // handles all Object args
        private object ParseObject(string arg, Type argType, out bool invalidConversion)
        {
            invalidConversion = false;
            if (arg == null) return null;

            try
            {
                object argAsObject = null;

                if (IsNullableEnum(argType))
                {
                    var underlyingEnumType = Nullable.GetUnderlyingType(argType);
                    // A nullable StringEnumConverter enum that matches no member yields null without
                    // being flagged invalid, while the non-nullable branch below flags it.
                    argAsObject = ParseEnum(arg, underlyingEnumType);
                }
                else if (argType.IsEnum)
                {
                    argAsObject = ParseEnum(arg, argType);

                    if (argAsObject == null)
                    {
                        invalidConversion = true;
                    }
                }
                // if we have an Object, the best we can do is try if the args is a JSON value, 
                // otherwise just accept the string as is
                else if (argType == typeof(System.Object))
                {
                    try
                    {
                        // Text that is not valid JSON is kept as the raw string. Valid JSON
                        // becomes a JToken or a primitive.
                        argAsObject = JsonConvert.DeserializeObject(arg);
                    }
                    catch (JsonReaderException)
                    {
                        argAsObject = arg;
                    }

                }
                else
                {
                    // parse an object from a string
                    // mechanism for parsing: 
                    // first parse json objects as JToken that can be traversed, otherwise tokens will break objects that extend things like IEnumerable
                    // then figure out if all Token objects map directly to type argType, and if not then throw as non parseable
                    // last pass the arg object (not token) through the parser, this allows us to circumvent any custom serializer (e.g. StringEnumConverter for enums) 
                    JToken jsonToken = JsonConvert.DeserializeObject<JToken>(arg);
                    // This requires a public parameterless constructor. Types without one, and
                    // arrays, make Activator throw MissingMethodException, which the catch below
                    // treats as a mismatch.
                    argAsObject = Activator.CreateInstance(argType);

                    if (!InstanceCanBePopulatedFromJson(jsonToken, argAsObject))
                    {
                        invalidConversion = true;
                    }
                    else
                    {
                        JsonConvert.PopulateObject(arg, argAsObject, jsonSerializerSettings);
                    }
                }

                return argAsObject;
            }
            catch (Exception e)
            {
                // invalid json, a type that cannot be created and a name that no enum member has
                // mark this overload as not matching
                if (e is JsonReaderException || e is JsonSerializationException || e is MissingMethodException || e is ArgumentException)
                {
                    invalidConversion = true;
                    return null;
                }

                // Rethrowing with "throw e" resets the stack trace of the exception.
                throw e;
            }
        }

        /// <summary>
        /// Special case parsing for nullable types. Necessary so that we can use (int)value instead of int.parse(value), to support null value (otherwise we would go ahead with parsing null and fail) 
        /// </summary>


        // converts nullable converter
        private object ParseNullablePrimitive(string arg, Type argType, out bool invalidConversion)
        {
            invalidConversion = false;
            if (arg == null) return null;
            // handle booleans
            if (Nullable.GetUnderlyingType(argType) == typeof(bool))
            {
                bool result;
                bool success = Boolean.TryParse(arg, out result);
                if (success)
                    return result;
                invalidConversion = true;
                return null;
            }

            // handle ints
            if (Nullable.GetUnderlyingType(argType) == typeof(int))
            {
                int result;
                bool success = Int32.TryParse(arg, out result);
                if (success)
                    return result;
                invalidConversion = true;
                return null;
            }
            // Only bool? and int? are supported. Other nullable primitives such as long? or
            // double? reach here, and the throw aborts resolution for every overload.
            throw new Exception("Undefined nullable type");

        }
        private object ParsePrimitive(string arg, Type argType, out bool invalidConversion)
        {
            invalidConversion = false;
            try
            {
                // Invariant culture fixes number formats, so "1.5" parses as a double on every
                // machine. A null arg converts to null for strings, but fails for value types and
                // marks the overload invalid.
                return Convert.ChangeType(arg, argType, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                invalidConversion = true;
                return null;
            }
        }

        private void SortMethods(List<MethodInfo> methods)
        {
            methods.Sort(delegate (MethodInfo a, MethodInfo b)
            {
                var aParams = a.GetParameters();
                var bParams = b.GetParameters();
                var aNonStrings = aParams.Count((x) => x.ParameterType != typeof(string));
                var bNonStrings = bParams.Count((x) => x.ParameterType != typeof(string));

                // This sorts descending by the number of non-string parameters. For example, (int,
                // string) sorts before (string, string), so typed overloads get the first chance
                // at an argument before a string overload accepts anything. List.Sort is unstable,
                // so ties keep no defined order.
                return bNonStrings - aNonStrings;
            });
        }

        private void ResolveMethod(List<MethodInfo> methods, string[] strArgs, out MethodInfo apiMethod, out object[] typedArgs)
        {
            apiMethod = null;
            List<object> matchingArgs = null;

            int iteration = 0;
            // sort methods in order of non-string parameters (to make sure we try to fit those first)
            SortMethods(methods);

            foreach (MethodInfo tryMethod in methods)
            {

                // pull the parameters for this function and match up the indexes with 
                // the received arguments (in strArgs)                 

                ParameterInfo[] parameters = tryMethod.GetParameters();
                List<object> parsedParameters = new List<object>();
                bool invalidConversion = false;

                // A method is a candidate only if it declares at least as many parameters as were
                // sent. Missing trailing arguments are filled with null further down.
                if (parameters.Length >= strArgs.Length)
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (strArgs.Length > i)
                        {
                            // attempt to parse the current argument into the 
                            // required Type of the signature
                            Type argType = parameters[i].ParameterType;
                            string arg = strArgs[i];
                            object argAsPrimitive = null;

                            if (!IsPrimitiveType(argType) && !IsNullablePrimitiveType(argType))
                            {
                                // if we don't have a known primitive, try to parse the json object "manually"
                                argAsPrimitive = ParseObject(arg, argType, out invalidConversion);
                            }
                            else if (IsNullablePrimitiveType(argType))
                            {
                                argAsPrimitive = ParseNullablePrimitive(arg, argType, out invalidConversion);
                            }
                            else
                            {
                                // parse primitive types
                                argAsPrimitive = ParsePrimitive(arg, argType, out invalidConversion);
                            }

                            // Breaking here leaves invalidConversion set to true, which stops the
                            // method from being chosen below.
                            if (invalidConversion) break; // no need to continue if we already know it's the wrong parameter type

                            parsedParameters.Add(argAsPrimitive);
                        }
                    }

                    iteration += 1;

                    if (!invalidConversion)
                    {
                        apiMethod = tryMethod;
                        matchingArgs = parsedParameters;

                        // if we already have all possible arguments, or we've reach end of list, stop
                        if (matchingArgs.Count() >= parameters.Length || iteration >= methods.Count())
                        {
                            break;

                        }

                    }
                }
            }

            if (apiMethod == null)
            {
                // no method matching the api.method string has been found
                throw new NoFunctionSignatureFoundException();
            }


            // pad the missing parameters
            ParameterInfo[] methodParameters = apiMethod.GetParameters();
            // Unsent trailing parameters are padded with null. For a value-type parameter, Invoke
            // then receives null, which reflection turns into the type's default value.
            while (methodParameters.Length > matchingArgs.Count())
            {
                matchingArgs.Add(null);
            }

            typedArgs = matchingArgs.ToArray();
        }

        private Task ResolveApiFunction(WorkspaceApiRequestMessage requestMessage)
        {
            // find and call the method identified by the message.Api property
            // any remaining args represent method parameters and are passed in order to the method
            string apiPath = requestMessage.Api;

            // Empty paths are rejected before splitting. Otherwise "" would be looked up as a
            // method name.
            if (apiPath == null || apiPath == "") throw new ApiNotDefinedException(apiPath);

            List<string> fields = apiPath.Split('.').Select((s) => CaseConverter.CamelToPascalCase(s)).ToList();

            List<MethodInfo> methods = null;
            object lastFetchedFieldObject = Api;

            // walk from root object "Api" to the topmost function candidate, storing a list of method candidates to choose from
            foreach (string elem in fields)
            {
                // This compares by value, so a path whose earlier segment equals the last one,
                // such as "a.b.a", treats that earlier segment as the method level too.
                if (elem == fields.Last())
                {
                    methods = lastFetchedFieldObject.GetType().GetMethods().Where(m => m.Name == elem).ToList();
                    if (methods.Count() == 0) throw new ApiNotDefinedException(apiPath);
                }
                else
                {
                    // An unknown intermediate segment returns a null PropertyInfo, so GetValue
                    // throws NullReferenceException instead of ApiNotDefinedException.
                    PropertyInfo property = lastFetchedFieldObject.GetType().GetProperty(elem);
                    lastFetchedFieldObject = property.GetValue(lastFetchedFieldObject);

                    if (lastFetchedFieldObject == null) throw new ApiNotDefinedException(apiPath);
                }
            }

            try
            {
                MethodInfo apiMethod;
                object[] typedArgs;
                ResolveMethod(methods, requestMessage.Args, out apiMethod, out typedArgs);

                // Every API method must return a Task. A method returning another type makes this
                // cast throw, and that error is wrapped below.
                return (Task)apiMethod.Invoke(lastFetchedFieldObject, typedArgs);
            }
            catch (Exception e)
            {
                // Errors from resolution (including NoFunctionSignatureFoundException) and
                // synchronous throws inside the invoked method both end up wrapped here. Faults
                // inside the returned Task surface later, at the await in ExecuteApiFunction.
                throw new ApiExecutionFailedException(apiPath, e);
            }
        }

        internal async Task<WorkspaceApiResponseMessage> ExecuteApiFunction(WorkspaceApiRequestMessage requestMessage)
        {
            Task resultTask = ResolveApiFunction(requestMessage);
            await resultTask;

            // only tasks with a real result type carry a value back to the caller
            object result = null;
            PropertyInfo resultProperty = resultTask.GetType().GetProperty("Result");
            // A non-generic Task whose runtime type is Task<VoidTaskResult> (as async methods
            // produce) exposes a Result that carries no value, so that case is filtered out by
            // name.
            if (resultProperty != null && resultProperty.PropertyType.FullName != "System.Threading.Tasks.VoidTaskResult")
            {
                result = resultProperty.GetValue(resultTask);
            }

            return new WorkspaceApiResponseMessage
            {
                Id = requestMessage.Id,
                Result = result
            };
        }

        #endregion
        #region apiGeneration

        /// <summary>
        /// Converts the concrete WorkspaceAPI class (given by the Api property) into a dynamic JObject that
        /// can be sent to the host, so that the host can call this code remotely
        /// </summary>        
        private void CreateApiMap(object parentObject, JObject targetObject)
        {
            PropertyInfo[] properties = parentObject.GetType().GetProperties();

            List<PropertyInfo> objectProperties;
            // for the root Api object, accept all its properties (even if it's not directly defined by an interface)
            Type apiType = parentObject.GetType();
            // Only the root WorkspaceAPI object exposes every property. Nested objects expose only
            // members declared on their interfaces, which keeps helper properties out of the map.
            if (apiType == typeof(WorkspaceAPI) || apiType.IsSubclassOf(typeof(WorkspaceAPI)))
            {
                objectProperties = properties.ToList();
            }
            // in other cases, only include properties that are defined by an interface (i.e. the obejct should be part of the WorkspaceAPI convention)
            else
            {
                objectProperties = properties.Where((p) => IsInterfaceMember(parentObject, p.Name)).ToList();
            }

            // for all Api properties of the concrete class, recurvisely define a JObject mapping of the object
            foreach (PropertyInfo property in objectProperties)
            {
                // if the property defines anything, iterate through it all and define methods in the JObject
                object subObject = property.GetValue(parentObject);

                // Null and primitive properties are skipped here. Primitive interface properties
                // are written as values by the loop further down.
                if (subObject != null && !IsPrimitiveType(subObject.GetType()))
                {
                    string propertyName = CaseConverter.PascalToCamelCase(property.Name);
                    targetObject[propertyName] = new JObject();
                    CreateApiMap(subObject, targetObject[propertyName] as JObject);
                }
            }

            // define any remaining Interface methods in the JObject             
            List<string> methodNames = GetMethodJsonNames(parentObject);

            // define any remaining Interface primitive values (e.g. api.version) in the JObject
            List<string> primitiveValues = GetPrimitiveValues(parentObject);

            methodNames.ForEach((methodName) =>
            {
                // This marker value tells the host that the key is a remotely callable function,
                // not data.
                targetObject[methodName] = ".api_function_v1";
            });

            primitiveValues.ForEach((propName) =>
            {
                // convert from json (camel) propertyStyle to method PropertyStyle
                string propPascalStyle = CaseConverter.CamelToPascalCase(propName);
                PropertyInfo propInfo = parentObject.GetType().GetProperty(propPascalStyle);

                var propType = propInfo.PropertyType;

                // Only string and int values are copied into the map. Other primitive property
                // types are silently omitted.
                if (propType == typeof(string))
                {

                    targetObject[propName] = (string)propInfo.GetValue(parentObject, null);
                }
                else if (propType == typeof(int))
                {
                    targetObject[propName] = (int)propInfo.GetValue(parentObject, null);
                }
            });
        }

        #endregion
        #region messageGeneration

        /// <summary>
        /// Constructs response message to the ".connect_api_client_v1" request with an 
        /// Api establish message that can e.g. be passed to postMsg for host consumption
        /// </summary>        
        protected internal WorkspaceApiResponseMessage ConstructExposeMessage(int requestId)
        {
            JObject rootMessage = new JObject();
            CreateApiMap(Api, rootMessage);
            return new WorkspaceApiResponseMessage
            {
                Id = requestId,
                Result = rootMessage
            };
        }

        #endregion
        #region messageHandling

        private (WorkspaceApiMessage, MessageType) ParseBaseMessage(string messageJson)
        {
            WorkspaceApiMessage baseMsg = JsonConvert.DeserializeObject<WorkspaceApiMessage>(messageJson);

            MessageType mgsType;

            // Connect responses are detected by their Api value before the generic RESPONSE case,
            // so the check order matters.
            if (baseMsg.Type == WorkspaceApiMessageTypes.RESPONSE
                && baseMsg.Api == ".connect_api_client_v1")
            {
                mgsType = MessageType.ConnectResponse;
            }
            else if (baseMsg.Type == WorkspaceApiMessageTypes.RESPONSE)
            {
                mgsType = MessageType.FunctionResponse;
            }
            else if (baseMsg.Type == WorkspaceApiMessageTypes.REQUEST)
            {
                mgsType = MessageType.FunctionRequest;
            }
            else if (baseMsg.Type == WorkspaceApiMessageTypes.EVENT)
            {
                mgsType = MessageType.Event;
            }
            else
            {
                throw new Exception("Unknown message type " + baseMsg.Type + " received");
            }

            return (baseMsg, mgsType);
        }

        private async Task<WorkspaceApiResponseMessage> HandleRequestMessage(string messageJson, string senderUri, Guid windowId)
        {
            // Received an API function call request, invoke the call               

            WorkspaceApiRequestMessage requestMsg;
            try
            {
                requestMsg = ParseRequestMessage(messageJson);
                // log the caller for later retreival                 
                CallerWindowLog[requestMsg.Api] = windowId;
            }
            catch (Exception e)
            {
                if (ExceptionHandler != null) ExceptionHandler.OnException(e);
                // A request that cannot be parsed gets no response, because its id is unknown.
                return null;
            }

            WorkspaceApiResponseMessage responseMessage;
            Exception handleError = null;
            try
            {
                if (requestMsg.Api == ".connect_api_client_v1")
                {
                    // handle client handshake requests                 
                    // This requires a response message with a ApiDefiniteonMessage to the host, which is exposes its API via this object.                                                
                    if (Api == null)
                    {
                        // postpone this request until after the host (=this client) has registered its WorkspaceAPI implementation
                        PendingConnectRequests.Add(new PendingConnectRequest { Message = requestMsg, WindowId = windowId });
                        responseMessage = null;
                    }
                    else
                    {
                        responseMessage = ConstructExposeMessage(requestMsg.Id);
                    }
                }
                else
                {
                    // for all other calls, resolve the API and invoke the corresponding WorkspaceApi method                 
                    responseMessage = await ExecuteApiFunction(requestMsg);
                }
            }
            catch (Exception e)
            {
                // The response reuses the request id, so the host can match the error to its call.
                responseMessage = new WorkspaceApiResponseMessage { Id = requestMsg.Id };

                // ApiBase function not implemented or defined by the host, respond with a matching error
                if (e is ApiNotDefinedException)
                {
                    responseMessage.Error = "Api not defined: " + e.Message;
                }
                else if (e is ApiExecutionFailedException)
                {
                    // Reflection wraps a method's own exception in TargetInvocationException, and
                    // resolution wraps that in turn, so NotImplementedException sits two levels
                    // down.
                    if (e.InnerException is TargetInvocationException
                        && e.InnerException.InnerException is NotImplementedException)
                    {
                        responseMessage.Error = "The host does not implement function " + requestMsg.Api;
                    }
                    else
                    {
                        responseMessage.Error = "Execution failed for api: " + e.Message;
                    }
                }
                else
                {
                    responseMessage.Error = "Unknown error occured when calling api: " + e.Message;
                }

                handleError = e;
            }

            if (ExceptionHandler != null && handleError != null)
            {
                ExceptionHandler.OnException(handleError);
            }

            return responseMessage;
        }

        /// <summary>
        /// Handles a response message from postMsg based Workspace API. 
        /// </summary>
        /// <param name="messageJson">The json string sent via postToConnector</param> 
        /// <param name="windowId">Host window id</param>
        protected internal async Task<HandledMessage?> HandleReceivedMessage(string messageJson, string senderUri, Guid windowId)
        {
            // This is a cheap substring check before parsing. Any message without this marker is
            // ignored and not logged.
            if (messageJson == null || !messageJson.Contains("Brimeto.dispatcher.v1")) { return null; } // No, or non-Workspace, message

            // log the received Workspace message
            EventLogger?.Invoke(this, new WorkspaceEventLog(messageJson, senderUri));

            WorkspaceApiMessage baseMsg;
            MessageType msgType;
            try
            {
                (baseMsg, msgType) = ParseBaseMessage(messageJson);
            }
            catch (Exception e)
            {
                // Malformed or unknown-type messages are reported and dropped. No response is
                // produced.
                if (ExceptionHandler != null && e != null) ExceptionHandler.OnException(e);
                return null;
            }

            try
            {
                WorkspaceApiResponseMessage resMessage = null;

                if (msgType == MessageType.ConnectResponse)
                {
                    // the host is sending us a hello message, containing the API structure that the WorkspaceAPI host expects us to fulfill                 
                    ConstructApiProxy(messageJson);
                }
                else if (msgType == MessageType.FunctionResponse)
                {
                    // Received a response for a message we have previously sent to the host
                    HandleFunctionResponse(messageJson);
                }
                else if (msgType == MessageType.Event)
                {
                    // event messages are custom-defined events that clients may subscribe to, allowing Workspace
                    // viewws to communicate with each other in and out of workspace API function calls
                    HandleEventMessage(messageJson);
                }
                else if (msgType == MessageType.FunctionRequest)
                {
                    resMessage = await HandleRequestMessage(messageJson, senderUri, windowId);
                }

                HandledMessage handledMessage = new HandledMessage(msgType, resMessage);
                return handledMessage;
            }
            catch (Exception e)
            {
                if (ExceptionHandler != null
                    && e != null) ExceptionHandler.OnException(e);
                return null;
            }
        }

        #endregion
        #region rendering

        /// <summary>
        /// Creates JS script that can be passed to postMsg for cross-window communcation,
        /// to be invoked by the local filename given by the "target" parameter. Defaults to
        /// the main controller window.
        /// </summary>
        /// <returns>String containing JS code</returns>
        protected internal string GetJavascriptPostScript(WorkspaceApiRequestMessageRaw requestMsg, string targetOrigin)
        {
            var jsonMsg = SerializeMessage(requestMsg);
            return GetJavascriptFunction(jsonMsg, targetOrigin);
        }

        protected internal string GetJavascriptPostScript(WorkspaceApiRequestMessage requestMsg, string targetOrigin)
        {
            var jsonMsg = SerializeMessage(requestMsg);
            return GetJavascriptFunction(jsonMsg, targetOrigin);
        }
        protected internal string GetJavascriptPostScript(WorkspaceApiResponseMessage responseMsg, string targetOrigin)
        {
            var jsonMsg = SerializeMessage(responseMsg);
            return GetJavascriptFunction(jsonMsg, targetOrigin);
        }
        protected internal string GetJavascriptPostScript(WorkspaceApiEventMessage evtMsg, string targetOrigin)
        {
            var jsonMsg = SerializeMessage(evtMsg);
            return GetJavascriptFunction(jsonMsg, targetOrigin);
        }



        private string GetJavascriptFunction(string data, string targetOrigin)
        {
            if (targetOrigin == null)
            {
                throw new NoAddressDefinedException("Attempted to send a message to a window with no address");
            }

            // the values are placed in JS template literals, which must not be broken by backticks, backslashes or placeholders
            var escaped = data.Replace("\\", "\\\\").Replace("`", "'").Replace("$", "\\$");
            var escapedOrigin = targetOrigin.Replace("\\", "\\\\").Replace("`", "\\`").Replace("$", "\\$");

            // use string interpolation to insert the message into our template
            string js = $@"(function () {{const eventMessage = JSON.parse(`{escaped}`);window.postMessage(eventMessage, `{escapedOrigin}`);}})();";
            return js;
        }

        /// <summary>
        /// Constructs an event message carrying the callback's event id and data.
        /// </summary>
        protected internal WorkspaceApiEventMessage ConstructEventMessage<T>(EventCallback<T> callback, bool? isSelf)
        {
            WorkspaceApiEventMessage eventMessage = new WorkspaceApiEventMessage
            {
                Event = callback.EventId
            };

            eventMessage.Data = new EventPayload();

            // only serialize into a token if we have data
            if (callback.Data != null)
            {
                // Event data is serialized with the camelCase, null-omitting settings used for
                // outgoing messages.
                eventMessage.Data.Data = JToken.FromObject(callback.Data, CustomSerializer);
            }

            // mark the event as coming from us if the sender and receiver are the same client
            if (isSelf.HasValue && isSelf.Value)
            {
                eventMessage.Data.Origin = new EventOrigin
                {
                    IsSelf = true
                };
            }

            return eventMessage;
        }
        #endregion
        protected virtual void SendRequestMessage(WorkspaceApiRequestMessageRaw msg)
        {
            // Client implementations must override this method and send the message via one of the postToConnector methods
            Exception e = new Exception("Attempted to call SendRequestMessage. " + WRONG_CLIENT_ERR);
            ExceptionHandler?.OnException(e);
        }

        /// <summary>
        /// This is an instance field initialized before the constructor body, so the virtual
        /// handlers can use it at any time.
        /// </summary>
        private readonly string WRONG_CLIENT_ERR = "This class cannot act as a client application in a Workspace API connection. Use WorkspaceAPIClient<WindowType> instead.";
        protected abstract void ExposeApi();
        protected virtual void HandleFunctionResponse(string messageJson)
        {
            Exception e = new Exception("Function response received. " + WRONG_CLIENT_ERR);
            ExceptionHandler?.OnException(e);

        }
        protected virtual void ConstructApiProxy(string messageJson)
        {
            Exception e = new Exception("WorkspaceAPI expose object received. " + WRONG_CLIENT_ERR);
            ExceptionHandler?.OnException(e);
        }
        protected virtual void HandleEventMessage(string messageJson)
        {
            Exception e = new Exception("WorkspaceAPI event received. " + WRONG_CLIENT_ERR);
            ExceptionHandler?.OnException(e);
        }

        public abstract void SendEvent<T>(EventCallback<T> callback);
        public abstract void SendEvent<T>(EventCallback<T> callback, Guid originWindowId);



        private WorkspaceAPI _api = null;

    }

}
