using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Nucleus.Bridge
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class BridgeErrorDataAttribute : Attribute
    {
    }

    /// <summary>
    /// A failure that a service or the dispatcher reports to the page: its kind becomes the
    /// JSON-RPC error code and its data the error's data.
    /// </summary>
    public class BridgeException : Exception
    {
        public BridgeException(BridgeErrorKind kind, string message, object data = null) : base(message)
        {
            Kind = kind;
            ErrorData = data;
        }

        public BridgeErrorKind Kind { get; }

        /// <summary>The JSON-RPC code.</summary>
        public int Code => (int)Kind;

        /// <summary>What goes into error.data; null for none.</summary>
        public object ErrorData { get; }
    }

    /// <summary>
    /// The host: methods only, plus the event sender the contract's events come out of.
    /// Implementations are handed to it per service, and each method's host implementation is
    /// derived from the contract.
    /// </summary>
    public sealed class BridgeHost
    {
        /// <summary>The version of the bridge protocol itself.</summary>
        public const int ProtocolVersion = 1;

        /// <summary>
        /// The only notification the host acts on; every other notification is logged and ignored.
        /// </summary>
        private const string CancelMethod = "$/cancel";

        private readonly ConcurrentDictionary<Type, object> _services = new ConcurrentDictionary<Type, object>();
        private readonly ConcurrentDictionary<Type, Task<object>> _deferred = new ConcurrentDictionary<Type, Task<object>>();
        private readonly Dictionary<string, MethodInvoker> _methods;
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _inFlight = new ConcurrentDictionary<string, CancellationTokenSource>();
        private readonly Action<BridgeLogEntry> _log;
        /// <summary>
        /// Bumped by CancelAll on each reload and used as the prefix of every in-flight key.
        /// </summary>
        private int _generation;

        /// <param name="synchronizationContext">
        /// The transport's thread, where events are sent; <c>null</c> sends them on the emitting thread.
        /// </param>
        /// <param name="log">
        /// Diagnostics, which never reach the page. Null discards them.
        /// </param>
        /// <param name="contract">
        /// The contract whose methods are served and whose events are entered; <c>null</c> means
        /// <see cref="ContractModel.Default"/>.
        /// </param>
        public BridgeHost(SynchronizationContext synchronizationContext = null, Action<BridgeLogEntry> log = null, ContractModel contract = null)
        {
            Contract = contract ?? ContractModel.Default;
            SynchronizationContext = synchronizationContext;
            _log = log;
            // ToDictionary throws on duplicate wire names, so a contract with two methods of the
            // same name fails here.
            _methods = Contract.Methods.ToDictionary(m => m.WireName, m => new MethodInvoker(m));
            Events = new BridgeEventEmitter(Contract, synchronizationContext,
                message => Outgoing?.Invoke(message), (level, message) => Log(level, message));
        }

        public event Action<string> Outgoing;

        /// <summary>The contract this host serves.</summary>
        public ContractModel Contract { get; }

        public string ContractHash => Contract.Hash;

        public IBridgeEvents Events { get; }

        internal SynchronizationContext SynchronizationContext { get; }

        /// <exception cref="ArgumentException">
        /// <typeparamref name="TService"/> isn't a service of the contract.
        /// </exception>
        /// <exception cref="ArgumentNullException"><paramref name="implementation"/> is null.</exception>
        /// <exception cref="InvalidOperationException">
        /// The service is already registered, by this overload or by
        /// <see cref="RegisterDeferred{TService}"/>.
        /// </exception>
        public void Register<TService>(TService implementation) where TService : class
        {
            if (implementation == null)
                throw new ArgumentNullException(nameof(implementation));
            ServiceModel service = Contract.Services.FirstOrDefault(s => s.Interface == typeof(TService))
                ?? throw new ArgumentException(typeof(TService).Name + " is not a service of the contract: service interfaces carry [BridgeService] and live in the contract assembly.", nameof(TService));
            // After a deferred registration completes, the service sits in both maps, so both
            // checks keep refusing a second registration. A deferred service that faulted stays in
            // _deferred, so it can't be registered again.
            if (_deferred.ContainsKey(typeof(TService)) || !_services.TryAdd(typeof(TService), implementation))
                throw new InvalidOperationException("The '" + service.Name + "' service is already registered.");
        }

        /// <summary>
        /// Registers a service whose implementation is still being built: requests that need it wait
        /// for it and fail with <c>unavailable</c> if it faults. Once the task completes the service
        /// is served like one registered by <see cref="Register{TService}(TService)"/>.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// <typeparamref name="TService"/> isn't a service of the contract.
        /// </exception>
        /// <exception cref="ArgumentNullException"><paramref name="implementation"/> is null.</exception>
        /// <exception cref="InvalidOperationException">
        /// The service is already registered, by either overload.
        /// </exception>
        public void RegisterDeferred<TService>(Task<TService> implementation) where TService : class
        {
            if (implementation == null)
                throw new ArgumentNullException(nameof(implementation));
            ServiceModel service = Contract.Services.FirstOrDefault(s => s.Interface == typeof(TService))
                ?? throw new ArgumentException(typeof(TService).Name + " is not a service of the contract: service interfaces carry [BridgeService] and live in the contract assembly.", nameof(TService));

            // Reading t.Result on a faulted or cancelled source throws, so this task faults in
            // both cases and WaitForDeferred reports unavailable.
            Task<object> continued = implementation.ContinueWith<object>(
                t => t.Result,
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            if (_services.ContainsKey(typeof(TService)) || !_deferred.TryAdd(typeof(TService), continued))
                throw new InvalidOperationException("The '" + service.Name + "' service is already registered.");
            // On success the service moves into _services, so later requests find it directly and
            // skip the wait.
            continued.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                    _services.TryAdd(typeof(TService), t.Result);
                else
                    Log(BridgeLogLevel.Error, "the '" + service.Name + "' service couldn't start", t.Exception?.GetBaseException());
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Handles one message from the page and returns the response to send back, or null when
        /// there is none to send.
        /// </summary>
        public async Task<string> HandleAsync(string message)
        {
            try
            {
                JsonRpcRequest request = JsonRpcRequest.Parse(message, out string error);
                if (request == null)
                {
                    Log(BridgeLogLevel.Warning, "rejected message: " + Truncate(message));
                    return error;
                }
                // A request without an id is a notification and never gets a response.
                if (request.Id == null)
                {
                    HandleNotification(request);
                    return null;
                }
                return await DispatchAsync(request);
            }
            catch (Exception exception)
            {
                Log(BridgeLogLevel.Error, "bridge failure while handling: " + Truncate(message), exception);
                return JsonRpcWriter.Error(null, BridgeErrorKind.Internal, "Internal bridge error.", null);
            }
        }

        /// <summary>
        /// Cancels every request in flight and starts a new generation, so that responses to requests
        /// from before are dropped. Called when the page reloads.
        /// </summary>
        public void CancelAll()
        {
            // The increment comes before the cancelling, so a request that ends because of it sees
            // the new generation and its response is dropped.
            Interlocked.Increment(ref _generation);
            // A snapshot, because requests remove themselves from _inFlight while the loop runs.
            List<CancellationTokenSource> all = _inFlight.Values.ToList();
            foreach (CancellationTokenSource source in all)
                TryCancel(source);
            if (all.Count > 0)
                Log(BridgeLogLevel.Info, string.Format("page reloaded: cancelled {0} request(s) in flight", all.Count));
        }

        /// <summary>Funnels every diagnostic through the diagnostics port.</summary>
        internal void Log(BridgeLogLevel level, string message, Exception exception = null)
        {
            _log?.Invoke(new BridgeLogEntry(level, message, exception));
        }

        private async Task<string> DispatchAsync(JsonRpcRequest request)
        {
            // Read once, so the key and the later drop check use the same generation.
            int generation = Volatile.Read(ref _generation);
            // For example, in generation 2 the id 7 gives "2:7" and the id "7" gives "2:\"7\"".
            // After a reload the same id is free again, because the prefix changed.
            string key = generation + ":" + request.IdText;
            string label = request.Method + " #" + request.IdText;
            // The source is disposed once the response is built; TryCancel tolerates a cancel that
            // lands after that.
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            {
                if (!_inFlight.TryAdd(key, cancellation))
                {
                    // A client reusing an id is broken.
                    Log(BridgeLogLevel.Warning, label + " rejected: a request with this id is in flight");
                    return JsonRpcWriter.Error(request.Id, BridgeErrorKind.InvalidRequest,
                        "A request with id " + request.IdText + " is already in flight.", null);
                }

                var clock = Stopwatch.StartNew();
                string response;
                try
                {
                    object result = await InvokeAsync(request, cancellation.Token);
                    response = JsonRpcWriter.Result(request.Id, result);
                    Log(BridgeLogLevel.Debug, string.Format("{0} ok ({1} ms)", label, clock.ElapsedMilliseconds));
                }
                catch (Exception exception)
                {
                    // IsCancellationRequested tells this host's own cancellation apart from an
                    // OperationCanceledException the service raised on its own.
                    response = ErrorResponse(request, label, exception, cancellation.IsCancellationRequested, clock.ElapsedMilliseconds);
                }
                finally
                {
                    // The key is removed before the generation check, so a reload from here on has
                    // nothing to cancel and the drop below covers it.
                    _inFlight.TryRemove(key, out _);
                }

                // A reload can land after the request has left the set, with nothing left to cancel.
                // A dropped response is the same thing as a cancelled request.
                if (generation != Volatile.Read(ref _generation))
                {
                    Log(BridgeLogLevel.Debug, label + " response dropped: the page was reloaded");
                    return null;
                }
                return response;
            }
        }

        private async Task<object> InvokeAsync(JsonRpcRequest request, CancellationToken cancellationToken)
        {
            if (!_methods.TryGetValue(request.Method, out MethodInvoker invoker))
                throw new BridgeException(BridgeErrorKind.MethodNotFound, "Unknown method '" + request.Method + "'.");

            Type serviceType = invoker.Model.Method.DeclaringType;
            if (!_services.TryGetValue(serviceType, out object service))
            {
                if (!_deferred.TryGetValue(serviceType, out Task<object> pending))
                    throw new BridgeException(BridgeErrorKind.MethodNotFound,
                        "'" + request.Method + "' is in the contract, but no '" + invoker.Model.ServiceName + "' service is registered.");
                service = await WaitForDeferred(pending, invoker.Model.ServiceName, cancellationToken);
            }

            return await invoker.InvokeAsync(service, request.Params, cancellationToken);
        }

        private static async Task<object> WaitForDeferred(Task<object> pending, string serviceName, CancellationToken cancellationToken)
        {
            // The wait ends on cancellation without cancelling the startup task, which other
            // requests may share.
            if (!pending.IsCompleted)
            {
                var cancelled = new TaskCompletionSource<bool>();
                using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
                    if (await Task.WhenAny(pending, cancelled.Task) != pending)
                        cancellationToken.ThrowIfCancellationRequested();
            }
            // Covers both a faulted and a cancelled startup.
            if (pending.Status != TaskStatus.RanToCompletion)
            {
                string why = pending.Exception?.GetBaseException().Message ?? "it was cancelled";
                throw new BridgeException(BridgeErrorKind.Unavailable,
                    "The '" + serviceName + "' service couldn't start: " + why, new { reason = "serviceFailed", service = serviceName });
            }
            return pending.Result;
        }

        private string ErrorResponse(JsonRpcRequest request, string label, Exception exception, bool cancelled, long elapsedMs)
        {
            BridgeErrorKind kind;
            string message;
            object data = null;

            // An OperationCanceledException the host didn't request falls through to internal.
            if (exception is OperationCanceledException && cancelled)
            {
                kind = BridgeErrorKind.Cancelled;
                message = "The request was cancelled.";
                Log(BridgeLogLevel.Debug, string.Format("{0} cancelled ({1} ms)", label, elapsedMs));
            }
            else if (exception is BridgeException bridge)
            {
                kind = bridge.Kind;
                message = bridge.Message;
                data = bridge.ErrorData;
                Log(BridgeLogLevel.Warning, string.Format("{0} failed: {1}: {2} ({3} ms)", label, KindName(kind), message, elapsedMs));
            }
            else
            {
                kind = BridgeErrorKind.Internal;
                // The page gets a fixed message; the exception's details go only to the log.
                message = "Unexpected error in " + request.Method + ". Details are in the Nucleus Co-op log.";
                Log(BridgeLogLevel.Error, string.Format("{0} failed: {1}: {2} ({3} ms)", label, exception.GetType().Name, exception.Message, elapsedMs), exception);
            }

            // If the error data can't be serialized, the error is sent again without data so the
            // page still gets an answer. Other exception types reach HandleAsync's catch.
            try
            {
                return JsonRpcWriter.Error(request.Id, kind, message, data);
            }
            catch (JsonException jsonException)
            {
                Log(BridgeLogLevel.Error, label + ": the error data could not be serialized", jsonException);
                return JsonRpcWriter.Error(request.Id, kind, message, null);
            }
        }

        private void HandleNotification(JsonRpcRequest notification)
        {
            if (notification.Method != CancelMethod)
            {
                Log(BridgeLogLevel.Warning, "ignored notification '" + notification.Method + "'");
                return;
            }
            // IdToText formats the id the same way as IdText, so the key matches the request's own
            // key. A missing id gives "null", which never matches, because a null id is rejected
            // when parsing.
            string id = JsonRpcRequest.IdToText((notification.Params as JObject)?["id"]);
            // Uses the current generation, so a cancel aimed at a request from before a reload
            // finds nothing; CancelAll has already cancelled it.
            string key = Volatile.Read(ref _generation) + ":" + id;
            if (_inFlight.TryGetValue(key, out CancellationTokenSource source))
            {
                Log(BridgeLogLevel.Debug, "cancel #" + id);
                TryCancel(source);
            }
        }

        /// <summary>
        /// Cancel runs the token's callbacks synchronously and gathers their exceptions into an
        /// AggregateException.
        /// </summary>
        private void TryCancel(CancellationTokenSource cancellation)
        {
            try
            {
                cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Completed between the lookup and the call.
            }
            catch (AggregateException exception)
            {
                Log(BridgeLogLevel.Error, "a cancellation callback threw", exception);
            }
        }

        private static string KindName(BridgeErrorKind kind)
        {
            // Applies the camelCase strategy to the enum name, for example MethodNotFound to
            // "methodNotFound".
            return BridgeJson.Naming.GetPropertyName(kind.ToString(), false);
        }

        private static string Truncate(string text)
        {
            // For example, a 500-character message logs as its first 200 characters followed by
            // "…".
            return text.Length <= 200 ? text : text.Substring(0, 200) + "…";
        }
    }

    /// <summary>
    /// The contract's JSON dialect for the host's transport and event stream: camelCase members,
    /// camelCase enums as strings, and only set properties.
    /// </summary>
    public static class BridgeJson
    {
        /// <summary>
        /// One resolver shared by every settings instance, so the contracts it builds are cached
        /// once.
        /// </summary>
        private static readonly DefaultContractResolver Resolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() };

        /// <summary>
        /// Also used for enum names in logs, so they match the wire spelling.
        /// </summary>
        internal static readonly CamelCaseNamingStrategy Naming = new CamelCaseNamingStrategy();

        /// <summary>The contract's fixed settings, for anything that serializes the host's own DTOs.</summary>
        public static JsonSerializerSettings Settings => CreateSettings();

        internal static IContractResolver ContractResolver => Resolver;

        internal static JsonSerializer Serializer { get; } = JsonSerializer.Create(CreateSettings());

        private static JsonSerializerSettings CreateSettings()
        {
            return new JsonSerializerSettings
            {
                ContractResolver = Resolver,
                Converters = { new StringEnumConverter(Naming, true) { AllowIntegerValues = false } },
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                DateParseHandling = DateParseHandling.None,
                TypeNameHandling = TypeNameHandling.None,
                MaxDepth = 64,
            };
        }
    }

    /// <summary>
    /// One diagnostic from the host: a line for the host's log and, when there is one, the exception
    /// that explains it.
    /// </summary>
    public sealed class BridgeLogEntry
    {
        internal BridgeLogEntry(BridgeLogLevel level, string message, Exception exception = null)
        {
            Level = level;
            Message = message;
            Exception = exception;
        }

        /// <summary>How serious this is.</summary>
        public BridgeLogLevel Level { get; }

        /// <summary>The diagnostic's text.</summary>
        public string Message { get; }

        /// <summary>The exception the diagnostic explains, when the host had one.</summary>
        public Exception Exception { get; }

        public override string ToString()
        {
            return Exception == null ? Message : Message + Environment.NewLine + Exception;
        }
    }

    [AttributeUsage(AttributeTargets.Interface, Inherited = false)]
    public sealed class BridgeServiceAttribute : Attribute
    {
        public BridgeServiceAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// A JSON-RPC 2.0 request. Batches aren't supported: an array gets an error response.
    /// </summary>
    internal sealed class JsonRpcRequest
    {
        private JsonRpcRequest(JToken id, string method, JToken @params)
        {
            Id = id;
            Method = method;
            Params = @params;
        }

        /// <summary>The request's id as written, or null for a notification.</summary>
        public JToken Id { get; }

        /// <summary>The method's wire name.</summary>
        public string Method { get; }

        /// <summary>The method's params, still as written, or null when none were given.</summary>
        public JToken Params { get; }

        public bool IsNotification => Id == null;

        /// <summary>
        /// The id, serialized, as its in-flight key and for use in log messages: the integer 1 and
        /// the string "1" don't collide.
        /// </summary>
        public string IdText => IdToText(Id);

        /// <summary>The id serialized as JSON, or "null" when there is none.</summary>
        public static string IdToText(JToken id)
        {
            return id?.ToString(Formatting.None) ?? "null";
        }

        /// <summary>Parses a request; on failure returns null and sets the error response to send.</summary>
        public static JsonRpcRequest Parse(string message, out string errorResponse)
        {
            errorResponse = null;

            JToken token;
            try
            {
                // Date parsing is off, so a date-like string id is written back exactly as it came
                // in.
                using (var reader = new JsonTextReader(new StringReader(message)) { DateParseHandling = DateParseHandling.None })
                    token = JToken.ReadFrom(reader);
            }
            catch (JsonException exception)
            {
                errorResponse = JsonRpcWriter.Error(null, BridgeErrorKind.Parse, "Parse error: " + exception.Message, null);
                return null;
            }

            // Arrays (batches) and bare values are both rejected here.
            if (!(token is JObject request))
            {
                errorResponse = JsonRpcWriter.Error(null, BridgeErrorKind.InvalidRequest, "Expected a JSON-RPC request object (batches are not supported).", null);
                return null;
            }

            bool hasId = request.TryGetValue("id", out JToken id);
            // A null, float, object or array id is refused, and the response carries a null id
            // because the id can't be echoed.
            if (hasId && id.Type != JTokenType.String && id.Type != JTokenType.Integer)
            {
                errorResponse = JsonRpcWriter.Error(null, BridgeErrorKind.InvalidRequest, "The id must be a string or an integer.", null);
                return null;
            }

            // Errors from here on echo the id. A message without an id still gets a response here,
            // with id null.
            if ((request["jsonrpc"] as JValue)?.Value as string != "2.0" || request["method"]?.Type != JTokenType.String)
            {
                errorResponse = JsonRpcWriter.Error(id, BridgeErrorKind.InvalidRequest, "Expected \"jsonrpc\": \"2.0\" and a string \"method\".", null);
                return null;
            }

            return new JsonRpcRequest(hasId ? id : null, (string)request["method"], request["params"]);
        }
    }

    /// <summary>
    /// Writes JSON-RPC messages with the contract's serializer.
    /// </summary>
    internal static class JsonRpcWriter
    {
        public static string Result(JToken id, object result)
        {
            return Write(writer =>
            {
                WriteHeader(writer, id);
                writer.WritePropertyName("result");
                BridgeJson.Serializer.Serialize(writer, result);
            });
        }

        public static string Error(JToken id, BridgeErrorKind kind, string message, object data)
        {
            return Write(writer =>
            {
                WriteHeader(writer, id);
                writer.WritePropertyName("error");
                writer.WriteStartObject();
                writer.WritePropertyName("code");
                writer.WriteValue((int)kind);
                writer.WritePropertyName("message");
                writer.WriteValue(message);
                if (data != null)
                {
                    writer.WritePropertyName("data");
                    BridgeJson.Serializer.Serialize(writer, data);
                }
                writer.WriteEndObject();
            });
        }

        public static string Notification(string method, object payload)
        {
            return Write(writer =>
            {
                writer.WritePropertyName("jsonrpc");
                writer.WriteValue("2.0");
                writer.WritePropertyName("method");
                writer.WriteValue(method);
                writer.WritePropertyName("params");
                BridgeJson.Serializer.Serialize(writer, payload);
            });
        }

        private static void WriteHeader(JsonWriter writer, JToken id)
        {
            writer.WritePropertyName("jsonrpc");
            writer.WriteValue("2.0");
            writer.WritePropertyName("id");
            // A null id is written as JSON null, as for parse errors.
            if (id == null)
                writer.WriteNull();
            else
                id.WriteTo(writer);
        }

        private static string Write(Action<JsonWriter> body)
        {
            // The invariant culture keeps the output the same under any thread culture.
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (var json = new JsonTextWriter(writer))
                {
                    json.WriteStartObject();
                    body(json);
                    json.WriteEndObject();
                }
                return writer.ToString();
            }
        }
    }

    /// <summary>
    /// Invokes one method of the contract: a <c>Task&lt;T&gt;</c> return is awaited all the way
    /// through, and a declared cancellation parameter is handed the request's token. Service errors
    /// are left as exceptions; the dispatcher turns them into responses.
    /// </summary>
    internal sealed class MethodInvoker
    {
        /// <summary>
        /// One instance shared by every bad-params error, serialized as {"reason":"badParams"}.
        /// </summary>
        private static readonly object BadParams = new { reason = "badParams" };

        private readonly int _parameterCount;
        private readonly PropertyInfo _taskResult;

        public MethodInvoker(MethodModel model)
        {
            Model = model;
            _parameterCount = model.Method.GetParameters().Length;
            Type returnType = model.Method.ReturnType;
            // Only Task<T> has a result to read; a plain Task, once awaited, yields null.
            _taskResult = returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>)
                ? returnType.GetProperty(nameof(Task<int>.Result))
                : null;
        }

        public MethodModel Model { get; }

        public async Task<object> InvokeAsync(object service, JToken @params, CancellationToken cancellationToken)
        {
            var arguments = new object[_parameterCount];
            // Params take the first slot and the token the last; for (Params p, CancellationToken
            // ct) the arguments are [bound params, token]. Any other slot stays null.
            if (Model.ParamsType != null)
                arguments[0] = Bind(@params, Model.ParamsType);
            if (Model.AcceptsCancellation)
                arguments[_parameterCount - 1] = cancellationToken;

            object result;
            try
            {
                result = Model.Method.Invoke(service, arguments);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                // Reflection wraps the method's own exception, which is what should escape.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                // Never reached, since Throw always throws.
                throw;
            }

            if (!(result is Task task))
                return result;
            // await rethrows the task's first exception unwrapped, so ErrorResponse sees a
            // BridgeException directly.
            await task;
            return _taskResult?.GetValue(task);
        }

        private object Bind(JToken @params, Type type)
        {
            // Missing params (null) and an array of params are both refused; only an object binds.
            if (!(@params is JObject paramsObject))
                throw new BridgeException(BridgeErrorKind.InvalidParams, "'" + Model.WireName + "' expects params: a " + type.Name + " object.", BadParams);
            try
            {
                return paramsObject.ToObject(type, BridgeJson.Serializer);
            }
            catch (JsonException exception)
            {
                throw new BridgeException(BridgeErrorKind.InvalidParams, "Invalid params for '" + Model.WireName + "': " + exception.Message, BadParams);
            }
        }
    }
}
