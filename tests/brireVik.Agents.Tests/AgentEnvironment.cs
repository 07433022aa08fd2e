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
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ModelServer.dll"), $"{Port}"])
            { RedirectStandardOutput = true })!;
        server.StandardOutput.ReadLine(); // "listening"
        var settings = Process.Start(new ProcessStartInfo("bash", [Path.Combine(Root, "stubs/ModelServer/agent-env.sh"), $"{Port}", Home])
            { RedirectStandardOutput = true })!;
        foreach (var line in settings.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            Environment.SetEnvironmentVariable(line[..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
        settings.WaitForExit();
    }

    /// <summary>An agent program installed from package.json.</summary>
    public static string Program(string command) => Path.Combine(Root, "node_modules", ".bin", command);

    /// <summary>A new repository for an agent to work in: a git work tree with one committed file.</summary>
    public string Repository()
    {
        var path = Directory.CreateDirectory(Path.Combine(Home, "repo-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        File.WriteAllText(Path.Combine(path, "README.md"), "A test repository.\n");
        foreach (var args in new[] { "init -q", "add -A", "-c user.name=t -c user.email=t@t commit -qm init" })
            Process.Start(new ProcessStartInfo("git", args) { WorkingDirectory = path })!.WaitForExit();
        return path;
    }

    public void Dispose()
    {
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

[CollectionDefinition("agents")]
public sealed class AgentCollection : ICollectionFixture<AgentEnvironment>;
