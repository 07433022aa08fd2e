/*
 * Wraps a script type's public instance Run method and maps its parameters to ports: ordinary
 * parameters read inputs from an IPortBag, out and ref parameters write outputs back, and an out
 * bool named Done is kept out of the port list and reported as a completion flag. Find picks the
 * method, Describe builds port descriptors without running anything, and Invoke converts each
 * unwrapped input to the parameter's effective type before calling through reflection. Callers
 * either use the single-shot Invoke, which creates and disposes its own instance, or keep an
 * instance themselves with CreateInstance, the three-argument Invoke and Release.
 */
namespace brireVik.Core;

using System.Reflection;
using System.Linq;

internal sealed class ScriptRunMethod
{
    private readonly MethodInfo method;
    private readonly ParameterInfo[] parameters;

    private ScriptRunMethod(MethodInfo method)
    {
        this.method = method;
        parameters = method.GetParameters();
    }

    /// <summary>
    /// Joins the return type and, per parameter, name, type, out flag and by-ref flag with "|"; for
    /// void Run(int a) this gives "System.Void|a:System.Int32:False:False".
    /// </summary>
    public string SignatureKey => string.Join("|", new[] { method.ReturnType.FullName ?? method.ReturnType.Name }
        .Concat(parameters.Select(p => $"{p.Name}:{p.ParameterType.FullName}:{p.IsOut}:{p.ParameterType.IsByRef}")));

    /// <summary>
    /// Done is excluded, so the error path in ScriptRunner clears only real output ports.
    /// </summary>
    public IEnumerable<ParameterInfo> Outputs => parameters.Where(p => IsOutputParameter(p) && !IsDone(p));

    public bool IsSolver => parameters.Any(IsDone);

    public Type DeclaringType => method.DeclaringType!;

    public static bool IsDone(ParameterInfo p) => p.Name == "Done" && IsOutputParameter(p) && GetEffectiveType(p) == typeof(bool);

    /// <summary>
    /// Ordering sorts a Run taking a single GhScriptContext after every other Run overload, so it
    /// is chosen only when no other Run exists; with no Run at all this throws
    /// MissingMethodException.
    /// </summary>
    public static ScriptRunMethod Find(Type type) => new(type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.Name == "Run")
            .OrderBy(m => { var ps = m.GetParameters(); return ps.Length == 1 && ps[0].ParameterType.Name == "GhScriptContext" ? 1 : 0; })
            .FirstOrDefault()
        ?? throw new MissingMethodException(type.FullName, "Run"));

    /// <summary>
    /// Default values are formatted with the invariant culture, so 0.5 becomes "0.5" whatever the
    /// machine's locale.
    /// </summary>
    public static PortDescriptor[] Describe(Type type) => Find(type).parameters
        .Where(p => !IsDone(p))
        .Select(p => new PortDescriptor(
            p.Name!,
            GetEffectiveType(p).FullName ?? GetEffectiveType(p).Name,
            GetAccess(GetEffectiveType(p)),
            IsOutputParameter(p),
            p.HasDefaultValue,
            null)
        {
            DefaultValue = p.HasDefaultValue
                ? Convert.ToString(p.DefaultValue, System.Globalization.CultureInfo.InvariantCulture)
                : null,
            EnumValues = GetEffectiveType(p).IsEnum ? Enum.GetNames(GetEffectiveType(p)) : [],
        })
        .ToArray();

    /// <summary>
    /// The finally block disposes the instance even when Run throws.
    /// </summary>
    public string? Invoke(IPortBag bag)
    {
        var instance = CreateInstance();
        try { return Invoke(bag, instance, out _); }
        finally { Release(instance); }
    }

    public object CreateInstance() => Activator.CreateInstance(method.DeclaringType!)
        ?? throw new InvalidOperationException("Cannot create script instance.");

    public static void Release(object? instance)
    {
        if (instance is IDisposable d) d.Dispose();
    }

    public string? Invoke(IPortBag bag, object instance, out bool done)
    {
        done = false;
        var args = new object?[parameters.Length];
        for (var i = 0; i < args.Length; i++)
        {
            var p = parameters[i];
            var effective = GetEffectiveType(p);
            if (IsDone(p))
            {
                // The Done slot starts as false; reflection writes back whatever Run assigns, and
                // that value is read after the call.
                args[i] = false;
                continue;
            }
            // Output slots never read the bag, so ref parameters start from the fallback below
            // rather than from an input.
            var value = IsOutputParameter(p) ? null : PortUnwrap.Unwrap(bag.GetInput(p.Name!));
            // Fallback order for a missing input: the declared default, then null for a
            // Nullable<T>, then default(T) for value types (0 for int), else null.
            args[i] = value is not null
                ? ConvertValue(value, effective)
                : p.HasDefaultValue
                    ? p.DefaultValue
                    : Nullable.GetUnderlyingType(p.ParameterType) is not null
                        ? null
                        : effective.IsValueType ? Activator.CreateInstance(effective) : null;
        }
        // Reflection copies out and ref results back into args; an exception thrown by Run arrives
        // wrapped in TargetInvocationException.
        method.Invoke(instance, args);
        string? status = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (IsDone(parameters[i]))
            {
                done = args[i] is bool b && b;
            }
            else if (IsOutputParameter(parameters[i]))
            {
                var value = PortUnwrap.Unwrap(args[i]);
                bag.SetOutput(parameters[i].Name!, value);
                // Only the first output named Info (any case) holding a string becomes the status
                // line; later matches are still written to the bag but ignored here.
                if (string.Equals(parameters[i].Name, "Info", StringComparison.OrdinalIgnoreCase)
                    && value is string text && status is null) status = text;
            }
        }
        return status;
    }

    /// <summary>
    /// Turns cast, format, argument and overflow failures into one message such as "type mismatch:
    /// expected Int32, got String"; list elements also pass through here, so an element failure
    /// names the element type.
    /// </summary>
    private static object? ConvertValue(object? value, Type type)
    {
        try { return ConvertValueCore(value, type); }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or ArgumentException or OverflowException)
        { throw new InvalidOperationException("type mismatch: expected " + type.Name + ", got " + (PortUnwrap.Unwrap(value)?.GetType().Name ?? "null"), ex); }
    }

    private static object? ConvertValueCore(object? value, Type type)
    {
        value = PortUnwrap.Unwrap(value);
        if (value is null || type.IsInstanceOfType(value)) return value;
        // For example, a list of objects {1L, 2L} bound to int[] is converted element by element
        // into a List<int> and copied into an int[]; a target that is neither an array nor
        // assignable from List<T> falls through to the steps below.
        if (GetAccess(type) == PortAccess.List && value is System.Collections.IEnumerable enumerable && value is not string)
        {
            var elementType = GetElementType(type);
            var items = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
            foreach (var item in enumerable) items.Add(ConvertValue(item, elementType));
            if (type.IsArray)
            {
                var array = Array.CreateInstance(elementType, items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            if (type.IsInstanceOfType(items)) return items;
        }
        if (type.IsEnum)
        {
            // Strings parse case-insensitively, so "red" matches Red; numeric values go through
            // Enum.ToObject.
            return value is string s ? Enum.Parse(type, s, ignoreCase: true) : Enum.ToObject(type, value);
        }
        // A non-primitive value bound to a struct is passed to a constructor taking exactly the
        // value's type, when one exists.
        if (type.IsValueType && !value.GetType().IsPrimitive)
        {
            var ctor = type.GetConstructor([value.GetType()]);
            if (ctor is not null) return ctor.Invoke([value]);
        }
        // Last resort: ChangeType turns a long 3 into int 3, while "abc" to int throws
        // FormatException, reported above as a type mismatch.
        return Convert.ChangeType(value, type);
    }

    public static bool IsOutputParameter(ParameterInfo p) => p.IsOut || p.ParameterType.IsByRef;

    /// <summary>
    /// Strips by-ref first, then Nullable, so ref int? yields int.
    /// </summary>
    public static Type GetEffectiveType(ParameterInfo p) => Nullable.GetUnderlyingType(p.ParameterType.IsByRef ? p.ParameterType.GetElementType() ?? typeof(object) : p.ParameterType) ?? (p.ParameterType.IsByRef ? p.ParameterType.GetElementType() ?? typeof(object) : p.ParameterType);

    /// <summary>
    /// Tree types are matched by simple name, including generic names with their `1 suffix, so no
    /// reference to those libraries is needed; string is Item even though it is IEnumerable.
    /// </summary>
    public static PortAccess GetAccess(Type type)
    {
        var model = type.GetInterfaces().Append(type);
        if (model.Any(t => t.Name is "DataTree`1" or "GH_Structure`1" or "IGH_DataTree" or "IGH_Structure"))
        {
            return PortAccess.Tree;
        }
        return type != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? PortAccess.List : PortAccess.Item;
    }

    /// <summary>
    /// Array element type first, then T from an implemented IEnumerable&lt;T&gt;, else object, as
    /// for a non-generic collection.
    /// </summary>
    public static Type GetElementType(Type type) =>
        type.IsArray ? type.GetElementType() ?? typeof(object)
        : type.GetInterfaces().Append(type).FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0]
        ?? typeof(object);
}
