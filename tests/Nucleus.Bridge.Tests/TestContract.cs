/*
 * Declares a one-service bridge contract with one event and implements the service for the bridge
 * tests. Echo returns its text, and Fail throws either a BridgeException that carries a kind,
 * message and data, or an InvalidOperationException, depending on Expected. Wait runs until it is
 * cancelled, and it completes Waiting as soon as it starts, so a test can await that before
 * cancelling.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nucleus.Bridge.Tests;

/// <summary>A one-service contract the bridge tests serve.</summary>
[BridgeService("echo")]
public interface IEchoService
{
    Task<EchoReply> Echo(EchoRequest request);

    Task Fail(FailRequest request);

    Task<EchoReply> Wait(CancellationToken cancellationToken);
}

public sealed class EchoRequest
{
    public string Text { get; set; } = "";
}

public sealed class EchoReply
{
    public string Text { get; set; } = "";
}

public sealed class FailRequest
{
    public bool Expected { get; set; }
}

[BridgeEvent("echo.heard", Invalidates = ["echo.echo"])]
public sealed class EchoHeard
{
    public string Text { get; set; } = "";
}

internal sealed class EchoService : IEchoService
{
    /// <summary>Set once <see cref="Wait"/> is running.</summary>
    public TaskCompletionSource<bool> Waiting { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<EchoReply> Echo(EchoRequest request) => Task.FromResult(new EchoReply { Text = request.Text });

    public Task Fail(FailRequest request) => request.Expected
        ? throw new BridgeException(BridgeErrorKind.NotFound, "No such echo.", new { echo = "missing" })
        : throw new InvalidOperationException("private detail");

    public async Task<EchoReply> Wait(CancellationToken cancellationToken)
    {
        Waiting.TrySetResult(true);
        // A delay of Timeout.Infinite ends only through the token, and that ends it with a
        // cancellation exception, so the return below is never reached.
        await Task.Delay(Timeout.Infinite, cancellationToken);
        return new EchoReply();
    }
}
