using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.UI.Controls;
using brireVik.Agents;
using brireVik.Core;
using brireVik.Extensions;

namespace brireVik.Rhino;

/// <summary>
/// The brireVik Rhino plug-in: registers the dock panel, loads the Extensions once Rhino is
/// idle, and shuts the mirror and the hosts down with Rhino.
/// </summary>
[Guid("F48C10C1-44B2-47BD-B817-D6A8FE399B76")]
public sealed class RhinoDockPlugin : PlugIn
{
    public static RhinoDockPlugin? Instance { get; private set; }

    /// <summary>
    /// Set when Rhino constructs the plug-in, before OnLoad runs.
    /// </summary>
    public RhinoDockPlugin() => Instance = this;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        HostLog.Write($"start pid={Environment.ProcessId} version={typeof(RhinoDockPlugin).Assembly.GetName().Version}");
        // Logs unhandled exceptions from the whole process, not only from this plug-in.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            HostLog.Fatal(args.ExceptionObject);

        Panels.RegisterPanel(
            this,
            typeof(SingleScriptPanel),
            "brireVik",
            typeof(RhinoDockPlugin).Assembly,
            "brireVik.PanelIcon.ico",
            PanelType.System);

        // The Extensions load on the first Idle tick, once the document is established,
        // not on the load thread.
        EventHandler? loadExtensions = null;
        // Unsubscribes before loading, so LoadAtStartup runs once even if it throws or another
        // Idle arrives during it.
        loadExtensions = (_, _) =>
        {
            RhinoApp.Idle -= loadExtensions;
            ExtensionHost.Current.LoadAtStartup();
        };
        RhinoApp.Idle += loadExtensions;

        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        // The mirror stops first; the script host disposes last and writes its pending workspace
        // save as it goes.
        MirrorServer.Stop();
        ExtensionHost.Shutdown();
        AgentHost.Shutdown();
        SingleScriptHost.Shutdown();
        HostLog.Write($"shutdown clean pid={Environment.ProcessId}");
        base.OnShutdown();
    }
}
