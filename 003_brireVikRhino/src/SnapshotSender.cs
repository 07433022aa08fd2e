using System;
using System.Threading.Tasks;

namespace brireVik.Rhino;

/// <summary>Coalesces page scripts for a one-way pipe. The page acknowledges nothing
/// (there is no reply channel), so instead of serializing sends we let the new script
/// supersede the one not yet delivered — the page only ever wants the latest state.
/// <para>
/// Policy: at most one delivery in flight; at most one script queued. A newer script
/// replaces the queued one and is sent once the current delivery resolves — successful,
/// failed, or faulted. A failed delivery is reported as an error through the error
/// callback.
/// </para>
/// </summary>
sealed class SnapshotSender
{
    readonly Func<string, Task> execute;
    readonly Action<Exception> reportError;
    readonly Action<Action> dispatch;
    bool sending;
    string? pending;

    public SnapshotSender(
        Func<string, Task> execute,
        Action<Exception> reportError,
        Action<Action> dispatch)
    {
        this.execute = execute;
        this.reportError = reportError;
        this.dispatch = dispatch;
    }

    /// <summary>Clears a script queued behind the current delivery. The current
    /// delivery still completes and its error, if any, is still reported.</summary>
    public void ClearPending() => pending = null;

    /// <summary>Queues (or replaces the queue with) a script. If nothing is in flight,
    /// <c>execute</c> is invoked before this returns.</summary>
    public Task Send(string script)
    {
        // Queued first, so a send during a delivery replaces the waiting script.
        pending = script;
        if (sending)
        {
            return Task.CompletedTask;
        }

        sending = true;
        // This script goes now, so it must not also stay queued.
        pending = null;
        return Deliver(script);
    }

    async Task Deliver(string script)
    {
        Exception? error = null;
        try
        {
            // A throwing or faulted execute is caught alike and reported after dispatch.
            await execute(script);
        }
        catch (Exception exception)
        {
            error = exception;
        }

        // The next send starts from the dispatched callback.
        dispatch(() =>
        {
            // Cleared before resending, so Send(pending) starts a new delivery instead of queuing
            // again.
            sending = false;
            if (error != null)
            {
                reportError(error);
            }

            if (pending != null)
            {
                Send(pending);
            }
        });
    }
}
