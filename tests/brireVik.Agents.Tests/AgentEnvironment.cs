using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

/// <summary>The stand-in model (stubs/ModelServer) on a free port, and the agent programs from package.json pointed at
/// it by stubs/ModelServer/agent-env.sh in a temporary home. The settings go into this process's environment, which the
/// harnesses hand to the programs they start; one environment serves the whole "agents" collection.</summary>
public sealed class AgentEnvironment : IDisposable
{
    public static readonly string Root = FindRoot();
    public string Home { get; } = Directory.CreateTempSubdirectory("brirevik-agents-").FullName;
    public int Port { get; }
    readonly Process server;

    public AgentEnvironment()
    {
        // Port 0 lets the system pick a free port. The listener is stopped at once so the model
        // server can bind the same port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ModelServer.dll"), $"{Port}"])
            { RedirectStandardOutput = true })!;
        // This blocks until the server writes its first line, so no agent is started before the
        // server is listening.
        server.StandardOutput.ReadLine(); // "listening"
        var settings = Process.Start(new ProcessStartInfo("bash", [Path.Combine(Root, "stubs/ModelServer/agent-env.sh"), $"{Port}", Home])
            { RedirectStandardOutput = true })!;
        // Each line is NAME=value, split at the first '=', so a value may itself contain '='. A
        // line with no '=' throws.
        foreach (var line in settings.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            Environment.SetEnvironmentVariable(line[..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
        // The output is read to the end before waiting, so a full pipe cannot hold the script and
        // the wait together.
        settings.WaitForExit();
    }

    /// <summary>An agent program installed from package.json.</summary>
    public static string Program(string command) => Path.Combine(Root, "node_modules", ".bin", command);

    /// <summary>A new repository for an agent to work in: a git work tree with one committed file.</summary>
    public string Repository()
    {
        // Eight hex digits of a new Guid give each test its own short folder under Home.
        var path = Directory.CreateDirectory(Path.Combine(Home, "repo-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        File.WriteAllText(Path.Combine(path, "README.md"), "A test repository.\n");
        // The identity is passed with -c because the temporary home has no git configuration, and
        // commit refuses without one.
        foreach (var args in new[] { "init -q", "add -A", "-c user.name=t -c user.email=t@t commit -qm init" })
            Process.Start(new ProcessStartInfo("git", args) { WorkingDirectory = path })!.WaitForExit();
        return path;
    }

    public void Dispose()
    {
        // Kill(true) also ends any child processes the server started.
        server.Kill(true);
        server.Dispose();
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "brireVik.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>A harness and the events it raised, for a test to wait on.</summary>
public sealed class AgentRun : IDisposable
{
    /// <summary>
    /// Turn is the longest Next waits, and it matches the 90 s the tests give a whole turn.
    /// </summary>
    public static readonly TimeSpan Turn = TimeSpan.FromSeconds(90);
    public readonly brireVik.Agents.IAgentHarness Agent;
    public readonly ConcurrentQueue<brireVik.Agents.AgentEvent> Events = new();

    /// <summary>
    /// The subscription is made in the constructor, so no event raised after the harness is created
    /// is missed.
    /// </summary>
    public AgentRun(brireVik.Agents.IAgentHarness agent) => (Agent = agent).Event += Events.Enqueue;

    public string Text(string id) => string.Concat(Events.OfType<brireVik.Agents.TextDelta>().Where(e => e.SessionId == id).Select(e => e.Text));

    public async Task<T> Next<T>(Func<T, bool>? match = null) where T : brireVik.Agents.AgentEvent
    {
        // Waited time counts only the 100 ms delays, so the real wait can run past Turn. The first
        // match in the whole queue is returned, including one already returned before.
        for (var waited = TimeSpan.Zero; waited < Turn; waited += TimeSpan.FromMilliseconds(100), await Task.Delay(100))
            if (Events.OfType<T>().FirstOrDefault(e => match?.Invoke(e) ?? true) is { } found) return found;
        throw new TimeoutException(typeof(T).Name + " never came.");
    }

    public void Dispose() => Agent.Dispose();
}

/// <summary>
/// All tests in the "agents" collection share one AgentEnvironment, and xUnit runs them one after
/// another, not in parallel.
/// </summary>
[CollectionDefinition("agents")]
public sealed class AgentCollection : ICollectionFixture<AgentEnvironment>;
