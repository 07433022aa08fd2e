namespace brireVik.Core;

/// <summary>How data flows through this port: Item (one value), List (a
/// flat list), Tree (nested lists).</summary>
public enum PortAccess { Item, List, Tree }

/// <summary>
/// Inputs and outputs are looked up by name; values are untyped objects and may be null.
/// </summary>
public interface IPortBag
{
    object? GetInput(string name);
    void SetOutput(string name, object? value);
}

/// <summary>Notifications for code that can be reloaded when its source changes.</summary>
public interface IReloadable
{
    void OnSourceChanged(); // the source changed on disk
    void OnEntryRenamed(string oldRel, string newRel); // its own entry file was renamed
}
