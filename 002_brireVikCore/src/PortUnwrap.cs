using System.Reflection;

namespace brireVik.Core;

// Grasshopper hands single-value parameters back as Grasshopper types. IGH_Goo.ScriptVariable is the SDK's
// sanctioned way to recover the underlying value, so use it when it exists; fall back to passing through otherwise.
public static class PortUnwrap
{
    public static object? Unwrap(object? value)
    {
        if (value is null) return null;
        // Type load failures return the original value instead of throwing.
        try
        {
            // The interface is matched by name, so no Grasshopper reference is needed; values
            // without it pass through unchanged.
            var method = value.GetType().GetInterfaces().FirstOrDefault(i => i.Name == "IGH_Goo")?.GetMethod("ScriptVariable", Type.EmptyTypes);
            return method is null ? value : method.Invoke(value, null);
        }
        catch (Exception exception) when (exception is TypeLoadException or FileNotFoundException or FileLoadException or ReflectionTypeLoadException) { return value; }
    }
}
