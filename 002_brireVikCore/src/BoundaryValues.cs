using System.Collections;
using System.Reflection;
using System.Runtime.Loader;

namespace brireVik.Core;

// Copies values that cross the script boundary into forms that hold no type from a collectible load context, so a build that is
// unloaded is not kept alive by what it handed out. Strings and value types that hold no object pass as they are, other objects go
// through the supplied duplicator, and other collections become arrays of their copied elements.
public static class BoundaryValues
{
    /// <summary>
    /// Returns false when the value or something inside it cannot leave the collectible context;
    /// copy is then null. A null value succeeds with a null copy.
    /// </summary>
    public static bool TryCopy(object? value, Func<object, object?> duplicate, out object? copy)
    {
        copy = null;
        if (value is null)
            return true;
        var type = value.GetType();
        // A value whose own type is collectible is refused before the duplicator ever sees it.
        if (IsCollectible(type))
            return false;
        // Strings are immutable and value types holding no object are copied by value, so both pass through unchanged.
        if (value is string || type.IsValueType && HoldsNoObject(value))
        {
            copy = value;
            return true;
        }
        // A non-null result from the duplicator is used as the copy; it fails when it still comes from a collectible context.
        var duplicated = duplicate(value);
        if (duplicated is not null)
        {
            copy = duplicated;
            return !IsCollectible(duplicated.GetType());
        }
        // A value that the duplicator returns null for succeeds only if it is a collection;
        // anything else fails.
        if (value is not IEnumerable enumerable)
            return false;
        var items = new List<object?>();
        foreach (var item in enumerable)
        {
            // One element that cannot be copied fails the whole collection.
            if (!TryCopy(item, duplicate, out var copied))
                return false;
            items.Add(copied);
        }
        // The array's element type is the nearest base class shared by all copied elements.
        var element = items.Count == 0 || items.Contains(null) ? typeof(object) : items[0]!.GetType();
        // Example: copies of an int and a double share no class below ValueType, so the array
        // becomes ValueType[].
        while (items.Any(item => !element.IsInstanceOfType(item)))
        {
            element = element.BaseType ?? typeof(object);
        }
        var array = (IList)Array.CreateInstance(element, items.Count);
        for (var index = 0; index < items.Count; index++)
        {
            array[index] = items[index];
        }
        copy = array;
        return true;
    }
    // True when a declared type holds no type from a collectible load context, neither itself, its generic arguments nor its element type.
    public static bool CanCross(Type type) => !IsCollectible(type);
    // True when a value's fields, and theirs, hold only strings and value types from no collectible load context.
    private static bool HoldsNoObject(object value) => value.GetType().IsPrimitive || value.GetType()
        .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Select(field => field.GetValue(value))
        .All(item => item is null or string || item.GetType().IsValueType && !IsCollectible(item.GetType()) && HoldsNoObject(item));
    /// <summary>
    /// A List&lt;T&gt; or T[] counts as collectible when T is, even if List or Array itself is not.
    /// </summary>
    private static bool IsCollectible(Type type) =>
        AssemblyLoadContext.GetLoadContext(type.Assembly) is { IsCollectible: true }
        || type.IsGenericType && type.GetGenericArguments().Any(IsCollectible)
        || type.HasElementType && IsCollectible(type.GetElementType()!);
}
