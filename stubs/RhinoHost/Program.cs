// Stand-in for Rhino (a CAD system, not rebuilt): loads a plug-in assembly by reflection, as Rhino does, and plays
// Rhino's command line on standard input until Exit or the end of input. The work is Rhino.Runtime.HostLoop's.
// Usage: RhinoHost [path/to/brireVik.Rhino.dll]
using System.Reflection;
using Rhino.Runtime;

var path = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "brireVik.Rhino.dll"));
if (!File.Exists(path))
{
    Console.Error.WriteLine("No plug-in at " + path);
    return 1;
}
HostLoop.Run(Assembly.LoadFrom(path), Console.In, typed: !Console.IsInputRedirected);
return 0;
