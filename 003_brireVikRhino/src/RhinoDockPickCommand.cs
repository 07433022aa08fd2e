using Rhino;
using Rhino.Commands;

namespace brireVik.Rhino;

/// <summary>
/// A hidden command that runs the pending sub-object pick of a dock Script and then
/// refreshes the host.
/// </summary>
[System.Runtime.InteropServices.Guid("5E0C3B7A-6F0B-4D55-9C0E-2B7A3C6F4E19")]
[CommandStyle(Style.Hidden)]
public sealed class RhinoDockPickCommand : Command
{
    public override string EnglishName => "RhinoDockPick";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Refresh runs even when the pick fails or throws, so the panel leaves its picking state
        // and the views redraw.
        try
        {
            return SingleScriptHost.Current.RunPendingPick(doc);
        }
        finally
        {
            SingleScriptHost.Current.Refresh();
        }
    }
}
