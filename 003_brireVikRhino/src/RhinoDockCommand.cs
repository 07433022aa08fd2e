using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;

namespace brireVik.Rhino;

/// <summary>
/// Toggles the brireVik panel for the given document.
/// </summary>
[Guid("7C88F9AC-0C33-483C-A50A-5A9CFDD88428")]
public sealed class RhinoDockCommand : Command
{
    public override string EnglishName => "RhinoDock";

    /// <summary>
    /// Closes the panel if it is visible, otherwise opens it for this document; always reports
    /// success.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        SingleScriptHost.Current.Toggle(doc);
        return Result.Success;
    }
}
