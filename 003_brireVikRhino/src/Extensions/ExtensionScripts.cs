using System;
using System.Collections.Generic;
using System.Linq;
using brireVik.Core;
using brireVik.Rhino;
using Rhino.Geometry;

namespace brireVik.Extensions;

/// <summary>The active Working Repo and its Script, following what the panel shows.</summary>
public sealed class ExtensionScripts
{
    readonly ExtensionContext owner;
    /// <summary>
    /// Keyed by Type.FullName with ordinal comparison. Edits and Edit look up the same full name,
    /// and a second registration for a name replaces the first.
    /// </summary>
    readonly Dictionary<string, Action<string>> editors = new(StringComparer.Ordinal);
    /// <summary>
    /// Set once by Retire. From then on, every method that calls Check throws
    /// ObjectDisposedException.
    /// </summary>
    bool retired;

    internal ExtensionScripts(ExtensionContext owner) => this.owner = owner;

    static SingleScriptHost Host => SingleScriptHost.Current;

    public event Action? Changed;

    public string Repository => Host.Session.Repository;

    public IReadOnlyList<ScriptInfo> List()
        => Host.Session.Scripts.Select(Info).ToArray();

    public ScriptInfo? Selected
        => Host.Session.Selected is { } script ? Info(script) : null;

    /// <summary><c>running</c> while Grasshopper solves, <c>pending</c> while changes await a
    /// run; otherwise the last run's outcome.</summary>
    public string? Status
        => Host.Running ? "running" : Host.Session.Dirty ? "pending" : Host.Session.Result.Status;

    /// <summary>The last Script failure once the answer is known.</summary>
    public string? Error => Host.Session.Result.Error;

    /// <summary>Makes the Script at this Working Repo-relative path the target.</summary>
    public void Select(string path)
    {
        Check();
        // The path must match EntryFile exactly and case-sensitively. No normalisation happens
        // here.
        if (Host.Session.Scripts.All(script => script.EntryFile != path))
            throw new ArgumentException($"The Working Repo has no Script at {path}.", nameof(path));
        Host.Select(path);
    }

    /// <summary>A copy of a Selected-Script Input; <see langword="null"/> where it is unset or
    /// cannot cross.</summary>
    public object? Input(string name) => Copy(Host.Session.Inputs.GetValueOrDefault(name));

    /// <summary>Sets an Input from .NET primitives, geometry, or arrays of them; a value that
    /// does not fit the port is refused.</summary>
    public void SetInput(string name, object? value)
    {
        Check();
        // Only input ports qualify. With no Selected Script this throws the same
        // ArgumentException.
        var port = Host.Session.Selected?.Ports.FirstOrDefault(p => p.Name == name && !p.IsOutput)
            ?? throw new ArgumentException($"The active Script has no input named {name}.", nameof(name));
        if (SingleScriptHost.PortKind(port) == "unsupported")
            throw new InvalidOperationException($"brireVik cannot set {name} ({port.TypeName}): the panel does not support this type and no enabled Extension edits it.");
        if (!BoundaryValues.TryCopy(value, Duplicate, out var safe))
            throw new ArgumentException($"{name} takes .NET or RhinoCommon values; Extension and Script types cannot cross.", nameof(value));
        // A null value skips Fit and goes to the host as null.
        Host.SetInput(name, safe is null ? null : Fit(port, safe));
        Host.Refresh();
    }

    public void Run()
    {
        Check();
        Host.Run();
        Host.Refresh();
    }

    /// <summary>One Output of the Session, copied so no Grasshopper object leaves it.
    /// <see langword="null"/> when there are no current Outputs or the value cannot cross.</summary>
    public object? Output(string name)
        => Host.Session.HasCurrentOutputs ? Copy(Host.Session.Outputs.GetValueOrDefault(name)) : null;

    /// <summary>Registers the editor the panel calls for Inputs of this type; a later
    /// registration for the same type replaces it.</summary>
    public void RegisterEditor(Type type, Action<string> edit)
    {
        Check();
        if (!BoundaryValues.CanCross(type))
            throw new ArgumentException("Editors handle .NET or RhinoCommon types; a Script cannot see Extension types.", nameof(type));
        editors[type.FullName!] = edit;
        Host.RefreshPanel();
    }

    internal bool Edits(string typeName) => editors.ContainsKey(typeName);

    internal void Edit(string typeName, string input)
    {
        if (editors.TryGetValue(typeName, out var edit))
            owner.Guard("input editor", () => edit(input));
    }

    /// <summary>The panel asks only while something would hear it.</summary>
    internal bool Wanted => Changed is not null;

    internal void Raise() => owner.Guard("Scripts.Changed", () => Changed?.Invoke());

    /// <summary>
    /// After this, Edits answers false for every type, Changed has no handlers, and Check throws.
    /// </summary>
    internal void Retire()
    {
        retired = true;
        Changed = null;
        editors.Clear();
    }

    void Check() => ObjectDisposedException.ThrowIf(retired, this);

    static ScriptInfo Info(OperationInfo script) => new(
        script.EntryFile, script.Name, script.Category,
        script.Ports.Select(p => new ScriptPort(p.Name, p.TypeName,
            p.IsOutput ? "output" : SingleScriptHost.PortKind(p), p.IsOutput, p.IsOptional, p.Tooltip)).ToArray());

    static object? Copy(object? value) => BoundaryValues.TryCopy(value, Duplicate, out var safe) ? safe : null;

    /// <summary>
    /// Geometry is duplicated so the caller and the Session never share an instance. Any other
    /// value yields null from this delegate.
    /// </summary>
    static object? Duplicate(object value) => value switch
    {
        GeometryBase geometry => geometry.Duplicate(),
        Polyline polyline => new Polyline(polyline),
        _ => null,
    };

    /// <summary>An int against a Double port passes as a Double; anything else that types right
    /// passes; what remains is refused with the type the port takes.</summary>
    static object? Fit(PortDescriptor port, object? value)
    {
        var element = PortTypeName.Element(port.TypeName);
        var geometry = GeometryVocabulary.Resolve(element);
        // An item is right if its runtime FullName equals the element name exactly, or if it is an
        // instance of the resolved geometry type. Null is never right.
        bool Right(object? item) => item is not null
            && (item.GetType().FullName == element || geometry?.IsInstanceOfType(item) == true);
        if (port.Access == PortAccess.Item)
        {
            // Only int widens, and only for Item ports: 3 becomes 3.0 for a System.Double port.
            // Long and float are refused, and array elements get no widening.
            if (value is int i && element == "System.Double") return (double)i;
            if (Right(value)) return value;
        }
        else if (value is Array list && list.Cast<object?>().All(Right)) return value;
        throw new ArgumentException($"{port.Name} takes {(port.Access == PortAccess.Item ? element : $"an array of {element}")}, not {value.GetType().FullName}.");
    }
}
