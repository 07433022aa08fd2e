// Stand-in for Eto.Forms (no registry serves Rhino's Eto): only the members brireVik calls, plain working behaviour.
// Nothing is shown on a screen: controls keep their state, and the UI queue runs when the host pumps it.
using System.Collections.Concurrent;
using Eto.Drawing;

namespace Eto.Forms;

public class Control
{
    /// <summary>The native control behind this one; the stand-in has none.</summary>
    public object? ControlObject => null;
}

public class Panel : Control
{
    public Control? Content { get; set; }
}

public class Window : Panel
{
    public string Title { get; set; } = "";
    public Size ClientSize { get; set; }
    public bool Resizable { get; set; }
    public Window? Owner { get; set; }
    public bool Visible { get; private set; }
    public event EventHandler<EventArgs>? Closed;
    public void Close()
    {
        if (!Visible) return;
        Visible = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }
    protected void Open() => Visible = true;
}

public class Form : Window
{
    public void Show() => Open();
}

public sealed class WebViewMessageEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

public sealed class WebViewLoadingEventArgs(Uri? uri) : EventArgs
{
    public Uri? Uri { get; } = uri;
    public bool Cancel { get; set; }
}

/// <summary>A web view with no page engine: it keeps its address and the scripts it is asked to run,
/// and a caller plays the page by <see cref="SendMessage"/>.</summary>
public class WebView : Control
{
    Uri? url;
    readonly List<string> scripts = [];
    public event EventHandler<WebViewMessageEventArgs>? MessageReceived;
    public event EventHandler<WebViewLoadingEventArgs>? DocumentLoading;

    public Uri? Url
    {
        get => url;
        set
        {
            var loading = new WebViewLoadingEventArgs(value);
            DocumentLoading?.Invoke(this, loading);
            if (!loading.Cancel) (url, Html) = (value, null);
        }
    }
    /// <summary>The page given by <see cref="LoadHtml"/>, until an address replaces it.</summary>
    public string? Html { get; private set; }
    public void LoadHtml(string html, Uri? baseUri = null)
    {
        var loading = new WebViewLoadingEventArgs(baseUri);
        DocumentLoading?.Invoke(this, loading);
        if (!loading.Cancel) (url, Html) = (baseUri, html);
    }
    public IReadOnlyList<string> Scripts { get { lock (scripts) return scripts.ToArray(); } }
    public void ClearScripts() { lock (scripts) scripts.Clear(); }

    /// <summary>Records the script. With no page to evaluate it, the result is empty.</summary>
    public Task<string> ExecuteScriptAsync(string script)
    {
        lock (scripts) scripts.Add(script);
        return Task.FromResult("");
    }
    public void Reload() => DocumentLoading?.Invoke(this, new WebViewLoadingEventArgs(url));

    /// <summary>Delivers a message as the page's script would post it.</summary>
    public void SendMessage(string message) => MessageReceived?.Invoke(this, new WebViewMessageEventArgs(message));
}

/// <summary>A timer that ticks on the UI queue, between the host's other work.</summary>
public class UITimer
{
    DateTime due;
    public double Interval { get; set; } = 1;
    public bool Started { get; internal set; }
    public event EventHandler<EventArgs>? Elapsed;

    public void Start()
    {
        due = DateTime.UtcNow.AddSeconds(Interval);
        Started = true;
        Application.Instance.Add(this);
    }
    public void Stop() { Started = false; Application.Instance.Remove(this); }

    internal bool Tick(DateTime now)
    {
        if (!Started || now < due) return false;
        due = now.AddSeconds(Interval);
        Elapsed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}

/// <summary>The UI queue. Any thread may post to it; the host's UI thread runs it with <see cref="RunIteration"/>.</summary>
public class Application
{
    public static Application Instance { get; } = new();
    readonly ConcurrentQueue<Action> queue = new();
    readonly List<UITimer> timers = [];

    public void AsyncInvoke(Action action) => queue.Enqueue(action);

    internal void Add(UITimer timer) { lock (timers) if (!timers.Contains(timer)) timers.Add(timer); }
    internal void Remove(UITimer timer) { lock (timers) timers.Remove(timer); }

    /// <summary>Drops queued work and timers, for a fresh start of the host in this process.</summary>
    public void Clear()
    {
        queue.Clear();
        lock (timers) { foreach (var timer in timers) timer.Started = false; timers.Clear(); }
    }

    /// <summary>Runs what is queued now and the timers that are due; returns how many ran.
    /// Work queued while running waits for the next iteration.</summary>
    public int RunIteration()
    {
        var ran = 0;
        for (var count = queue.Count; count > 0 && queue.TryDequeue(out var action); count--, ran++) action();
        UITimer[] due;
        lock (timers) due = timers.ToArray();
        var now = DateTime.UtcNow;
        foreach (var timer in due) if (timer.Tick(now)) ran++;
        return ran;
    }
}
