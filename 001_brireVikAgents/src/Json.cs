/*
 * Reads typed fields from parsed JSON without throwing. Each helper returns a neutral value when
 * the element is not an object, the field is missing or the field has another kind: null, false, a
 * default element or an empty sequence.
 */
namespace brireVik.Agents;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

// Helpers to read fields a harness may name in several ways.
internal static class Json
{
	public static string Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	public static double? Num(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

	/// <summary>
	/// Only a JSON true counts, so false, "true" and 1 all give false.
	/// </summary>
	public static bool Bool(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

	/// <summary>
	/// A missing object gives a default element whose kind is Undefined, so chained Obj calls on it
	/// yield defaults rather than throwing.
	/// </summary>
	public static JsonElement Obj(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

	public static IEnumerable<JsonElement> Arr(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];

	/// <summary>
	/// Returns the first name whose value is a string, so {"a":1,"b":"x"} with names "a","b" gives
	/// "x".
	/// </summary>
	public static string First(JsonElement e, params string[] names) => names.Select(n => Str(e, n)).FirstOrDefault(v => v != null);
}
