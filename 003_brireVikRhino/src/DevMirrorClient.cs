using System.Net.Http;
using System.Text;
using System.Text.Json;
using Rhino;

namespace brireVik.Rhino;

/// <summary>
/// Development side channel linking a running Rhino to the Vite dev server.
/// Rhino posts its snapshots to the dev server and applies browser actions
/// through the given action handler on the UI thread.
/// </summary>
internal sealed class DevMirrorClient : IDisposable
{
    /// <summary>
    /// A short timeout makes a stalled dev server fail fast, so the loop reports the outage and
    /// retries instead of hanging.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private readonly CancellationTokenSource cancellation = new();
    private readonly Action<string> onAction;
    private string? latestSnapshot;
    private bool disposed;
    private bool? connected;

    public DevMirrorClient(int port, Action<string> onAction)
    {
        this.onAction = onAction;
        http.BaseAddress = new($"http://127.0.0.1:{port}/");
        http.DefaultRequestHeaders.Add("X-BrireVik-Mirror", "rhino");
        _ = Task.Run(() => Poll(cancellation.Token));
    }

    public void Publish(string snapshot)
    {
        // Only the newest snapshot is kept. Snapshots published between polls are replaced and
        // never sent.
        Volatile.Write(ref latestSnapshot, snapshot);
    }

    private async Task Poll(CancellationToken token)
    {
        string? sent = null;
        var refresh = DateTime.MinValue;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var snapshot = Volatile.Read(ref latestSnapshot);
                // Post when the snapshot changed or the refresh deadline has passed. The deadline
                // starts at MinValue, so the first snapshot is posted at once.
                if (snapshot is not null && (snapshot != sent || DateTime.UtcNow >= refresh))
                {
                    using var body = new StringContent(snapshot, Encoding.UTF8, "application/json");
                    using var response = await http.PostAsync("__brirevik/mirror/snapshot", body, token);
                    response.EnsureSuccessStatusCode();
                    // Recorded only after a successful post, so a failed post is retried on the
                    // next pass.
                    sent = snapshot;
                    // Re-send periodically so a Vite HMR reload (browser page replaced) resyncs.
                    refresh = DateTime.UtcNow.AddSeconds(1);
                }

                using var pull = await http.GetAsync("__brirevik/mirror/actions", token);
                pull.EnsureSuccessStatusCode();
                var batch = await pull.Content.ReadAsStringAsync(token);
                // The reply must be a JSON array. Anything else throws, is reported as an outage
                // and is retried.
                using var actions = JsonDocument.Parse(batch);
                foreach (var action in actions.RootElement.EnumerateArray())
                {
                    var json = action.GetRawText();
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        // Actions queued before Dispose can still reach the UI thread; this check
                        // drops them.
                        if (!disposed)
                        {
                            onAction(json);
                        }
                    });
                }

                Report(true);
                await Task.Delay(200, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // After Dispose the disposed HttpClient may throw something other than a
                // cancellation. Exit quietly instead of reporting an outage.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                Report(false);
                await Task.Delay(500);
            }
        }
    }

    /// Report once per outage/recovery — otherwise a dev server that is not running yet
    /// would repeat the message twice a second for as long as Rhino stays open.
    private void Report(bool ok)
    {
        // connected starts as null, so the first result is always printed.
        if (ok == connected)
        {
            return;
        }
        connected = ok;
        var line = ok
            ? $"brireVik development mirror connected to {http.BaseAddress}?mirror=1"
            : $"brireVik development mirror: no dev server at {http.BaseAddress}. "
                + "Start `npm run dev` in frontend/ and check the port; retrying.";
        RhinoApp.InvokeOnUiThread(() =>
        {
            if (!disposed)
            {
                RhinoApp.WriteLine(line);
            }
        });
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set before cancelling so UI callbacks still queued see it and do nothing.
        disposed = true;
        cancellation.Cancel();
        http.Dispose();
    }
}
