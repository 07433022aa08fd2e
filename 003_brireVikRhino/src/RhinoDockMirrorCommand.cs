using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace brireVik.Rhino;

/// <summary>
/// Toggles the browser mirror of this Rhino's brireVik panel and open Extension windows.
/// Enter starts the built-in server on the loopback address and opens it in the browser;
/// the ViteDevServer option mirrors the panel from a Vite development server instead.
/// Running the command again stops either.
/// </summary>
[Guid("84FE9FDD-97EF-4DE3-A63E-3EEDC73ED729")]
public sealed class RhinoDockMirrorCommand : Command
{
    public override string EnglishName => "RhinoDockMirror";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var host = SingleScriptHost.Current;
        // A run while either mirror is active only stops: both are stopped if both run, and no
        // prompt is shown.
        if (MirrorServer.Running || host.MirrorActive)
        {
            if (MirrorServer.Running)
            {
                MirrorServer.Stop();
                RhinoApp.WriteLine("brireVik Mirror stopped.");
            }

            if (host.MirrorActive)
                host.StopMirror();
            return Result.Success;
        }

        var get = new GetOption();
        get.SetCommandPrompt("Press Enter to mirror the panel and Extension windows to a browser, or choose ViteDevServer (panel only)");
        // Enter without an option is a valid answer and leads to the built-in server below.
        get.AcceptNothing(true);
        var viteIndex = get.AddOption("ViteDevServer");

        if (get.Get() == GetResult.Option && get.OptionIndex() == viteIndex)
        {
            // Default kept when the user just presses Enter; accepted range is 1 to 65535.
            var port = 5173;
            var promptForPort = RhinoGet.GetInteger("Vite development server port", false, ref port, 1, 65535);
            if (promptForPort != Result.Success)
                return promptForPort;

            // Fails when the panel is not open, since only the panel can host the development
            // mirror.
            return host.StartMirror(port) ? Result.Success : Result.Failure;
        }

        // A cancel ends the command here without starting anything.
        if (get.CommandResult() != Result.Success)
            return get.CommandResult();

        if (!MirrorServer.Start())
        {
            RhinoApp.WriteLine("brireVik Mirror could not start: ports 5170–5189 are in use.");
            return Result.Failure;
        }

        host.RefreshPanel();
        RhinoApp.WriteLine($"brireVik Mirror: {MirrorServer.Url} (only this computer can open it; run RhinoDockMirror again to stop).");
        MirrorServer.OpenInBrowser();
        return Result.Success;
    }
}
