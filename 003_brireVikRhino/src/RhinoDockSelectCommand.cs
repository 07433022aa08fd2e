using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;

namespace brireVik.Rhino;

/// <summary>
/// A hidden command that runs the pending geometry selection of a dock Script and then
/// refreshes the host.
/// </summary>
[Guid("B2E4A6C1-3D7F-4F28-9A15-6C0D8E2B7F43")]
[CommandStyle(Style.Hidden)]
public sealed class RhinoDockSelectCommand : Command
{
    public override string EnglishName => "RhinoDockSelect";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Refresh runs however the selection ends, so the views redraw and the panel updates after
        // a failure or an exception too.
        try
        {
            return SingleScriptHost.Current.RunPendingSelect(doc);
        }
        finally
        {
            SingleScriptHost.Current.Refresh();
        }
    }
}
