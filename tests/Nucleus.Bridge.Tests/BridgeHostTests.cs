/*
 * Tests the bridge host's JSON-RPC 2.0 handling end to end with a small echo service. Each test
 * feeds raw message strings to HandleAsync and compares the JSON that comes back. The tests cover
 * a successful call, the standard error codes for malformed messages, how service exceptions map
 * to errors, and notifications. They also cover cancelling one request or all of them, services
 * registered as a pending task, and events sent out as notifications. Request builds the messages,
 * Error parses a reply and checks its id, and Soon limits each wait to ten seconds.
 */
using System;
using System.Threading.Tasks;
using Nucleus.Bridge.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Nucleus.Bridge.Tests;

public class BridgeHostTests
{
    /// <summary>
    /// Built from the echo service and its event only; ContractModelTests compares its hash as
    /// well.
    /// </summary>
    internal static readonly ContractModel Contract = ContractModel.Build([typeof(IEchoService), typeof(EchoHeard)]);

    private readonly EchoService _service = new();
    /// <summary>
    /// Each test gets a fresh host and service, because xUnit creates a new instance of the class
    /// for every test.
    /// </summary>
    private readonly BridgeHost _host = new(contract: Contract);

    public BridgeHostTests() => _host.Register<IEchoService>(_service);

    [Fact]
    public async Task ARequestIsAnsweredWithItsResult()
    {
        string reply = await _host.HandleAsync(Request(1, "echo.echo", "{\"text\":\"hi\"}"));

        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"text\":\"hi\"}}", reply);
    }

    /// <summary>
    /// Parse error −32700, invalid request −32600, method not found −32601 and invalid params
    /// −32602 are the JSON-RPC 2.0 codes. The id comes back as null when it cannot be read: for
    /// unparsable text, an array, or a fractional id. A wrong jsonrpc version still echoes the
    /// string id "a".
    /// </summary>
    [Theory]
    [InlineData("{", -32700, "null")]
    [InlineData("[]", -32600, "null")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1.5,\"method\":\"echo.echo\"}", -32600, "null")]
    [InlineData("{\"jsonrpc\":\"1.0\",\"id\":\"a\",\"method\":\"echo.echo\"}", -32600, "\"a\"")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"echo.nothing\"}", -32601, "2")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"echo.echo\"}", -32602, "3")]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"echo.echo\",\"params\":{\"text\":[]}}", -32602, "4")]
    public async Task ABadMessageIsAnsweredWithItsError(string message, int code, string id)
    {
        JObject error = Error(await _host.HandleAsync(message), id);

        Assert.Equal(code, (int)error["code"]);
    }

    [Fact]
    public async Task AServiceErrorKeepsItsKindMessageAndData()
    {
        JObject error = Error(await _host.HandleAsync(Request(5, "echo.fail", "{\"expected\":true}")), "5");

        // An expected failure keeps its kind's numeric code, its message and its data object
        // unchanged.
        Assert.Equal((int)BridgeErrorKind.NotFound, (int)error["code"]);
        Assert.Equal("No such echo.", (string)error["message"]);
        Assert.Equal("{\"echo\":\"missing\"}", error["data"].ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public async Task AnUnexpectedExceptionBecomesTheFixedInternalError()
    {
        JObject error = Error(await _host.HandleAsync(Request(6, "echo.fail", "{\"expected\":false}")), "6");

        // −32603 is JSON-RPC's internal error. The message names only the method, and no data is
        // included.
        Assert.Equal(-32603, (int)error["code"]);
        Assert.Equal("Unexpected error in echo.fail. Details are in the Nucleus Co-op log.", (string)error["message"]);
        Assert.Null(error["data"]);
    }

    [Fact]
    public async Task ANotificationGetsNoResponse()
    {
        // Without an id, the message is a notification: it is handled, but no reply is produced,
        // so HandleAsync returns null.
        Assert.Null(await _host.HandleAsync("{\"jsonrpc\":\"2.0\",\"method\":\"echo.echo\",\"params\":{\"text\":\"hi\"}}"));
    }

    [Fact]
    public async Task CancelStopsARequestInFlight()
    {
        Task<string> pending = _host.HandleAsync(Request(7, "echo.wait"));
        // Waiting completes once echo.wait has started, so the cancel cannot arrive before the
        // request exists.
        await _service.Waiting.Task;

        // The cancel is itself a notification and gets no reply; the pending request then ends
        // with −32800, the cancelled-request code.
        Assert.Null(await _host.HandleAsync("{\"jsonrpc\":\"2.0\",\"method\":\"$/cancel\",\"params\":{\"id\":7}}"));
        Assert.Equal(-32800, (int)Error(await Soon(pending), "7")["code"]);
    }

    [Fact]
    public async Task CancelAllDropsTheResponsesFromBeforeAReload()
    {
        Task<string> pending = _host.HandleAsync(Request(8, "echo.wait"));
        await _service.Waiting.Task;

        _host.CancelAll();

        // Unlike a single cancel, CancelAll produces no response at all for the old request.
        Assert.Null(await Soon(pending));
        // The id is free again in the new generation.
        Assert.Contains("\"result\"", await _host.HandleAsync(Request(8, "echo.echo", "{\"text\":\"again\"}")));
    }

    [Fact]
    public async Task ADeferredServiceIsWaitedFor()
    {
        var host = new BridgeHost(contract: Contract);
        var start = new TaskCompletionSource<IEchoService>(TaskCreationOptions.RunContinuationsAsynchronously);
        // At this point the service exists only as a task that has not completed.
        host.RegisterDeferred(start.Task);

        Task<string> pending = host.HandleAsync(Request(9, "echo.echo", "{\"text\":\"late\"}"));
        // The request waits instead of failing while the service has not started.
        Assert.False(pending.IsCompleted);
        start.SetResult(new EchoService());

        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":9,\"result\":{\"text\":\"late\"}}", await Soon(pending));
    }

    [Fact]
    public async Task ADeferredServiceThatFailsToStartIsUnavailable()
    {
        var host = new BridgeHost(contract: Contract);
        var start = new TaskCompletionSource<IEchoService>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.RegisterDeferred(start.Task);

        Task<string> pending = host.HandleAsync(Request(10, "echo.echo", "{\"text\":\"late\"}"));
        // The start fails after the request is already waiting on it.
        start.SetException(new InvalidOperationException("no disk"));

        JObject error = Error(await Soon(pending), "10");
        Assert.Equal((int)BridgeErrorKind.Unavailable, (int)error["code"]);
        // The data holds the reason and the service's wire name, not the exception's message.
        Assert.Equal("{\"reason\":\"serviceFailed\",\"service\":\"echo\"}", error["data"].ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public void AnEmittedEventReachesOutgoingAsANotification()
    {
        string sent = null;
        // The assertion right after Emit requires Outgoing to be raised before Emit returns.
        _host.Outgoing += message => sent = message;

        _host.Events.Emit(new EchoHeard { Text = "hi" });

        Assert.Equal("{\"jsonrpc\":\"2.0\",\"method\":\"echo.heard\",\"params\":{\"text\":\"hi\"}}", sent);
    }

    /// <summary>
    /// For example, Request(7, "echo.wait") gives {"jsonrpc":"2.0","id":7,"method":"echo.wait"}
    /// with no params member.
    /// </summary>
    private static string Request(int id, string method, string @params = null) =>
        "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"" + method + "\"" + (@params == null ? "" : ",\"params\":" + @params) + "}";

    /// <summary>The response's error, after checking that the response echoes <paramref name="id"/>.</summary>
    private static JObject Error(string response, string id)
    {
        JObject json = JObject.Parse(response);
        // The id is compared as compact JSON text, so "null", "2" and "\"a\"" distinguish null,
        // numeric and string ids.
        Assert.Equal(id, json["id"].ToString(Newtonsoft.Json.Formatting.None));
        Assert.Null(json["result"]);
        return (JObject)json["error"];
    }

    /// <summary>Awaits a response, failing instead of hanging when it never comes.</summary>
    private static async Task<string> Soon(Task<string> response)
    {
        // The response must be the task that WhenAny returns; if the delay finishes first, the
        // assertion fails.
        Assert.Same(response, await Task.WhenAny(response, Task.Delay(TimeSpan.FromSeconds(10))));
        return await response;
    }
}
