/*
 * Runs, describes and lists the script operations of a compiled project, taking the shared
 * compiler's Gate lock for every call. Each call compiles the project folder, resolves an entry
 * file to a type and hands that type to ScriptRunMethod. Execute runs once with a fresh instance,
 * while ExecuteFrame keeps an instance across calls so state persists between frames, replacing it
 * when recompiling yields a different type. Failures come back as RunResult values rather than
 * exceptions, with compile errors told apart and the compiler messages attached.
 */
namespace brireVik.Core;

using System.Diagnostics;
using System.Linq;
using System.Reflection;

/// <summary>
/// Executes, enumerates, and inspects script operations.
/// </summary>
public sealed class ScriptRunner
{
    private readonly ScriptCompilerService compiler;

    public ScriptRunner(ScriptCompilerService compiler)
    {
        this.compiler = compiler;
    }

    /// <summary>
    /// Executes an operation and returns an aggregated result.
    /// </summary>
    public RunResult Execute(string projectFolder, string entryFile, IPortBag bag)
    {
        var stopwatch = Stopwatch.StartNew();
        // Holding Gate through compile, run and the copy of Messages keeps another caller using
        // the same Gate from recompiling in between.
        lock (compiler.Gate)
        {
            // Declared outside try so the catch can tell whether the failure came after the Run
            // method was found.
            ScriptRunMethod? method = null;
            try
            {
                var project = compiler.CompileProject(projectFolder);
                var type = project.ResolveEntryType(entryFile);
                method = ScriptRunMethod.Find(type);
            var text = method.Invoke(bag);
            return new RunResult("ok", stopwatch.ElapsedMilliseconds, null, [.. compiler.Messages])
                {
                    StatusLine = text
                };
            }
    catch (Exception ex)
    {
            // When Run was found, every output port except Done is reset to default so outputs
            // keep no values from an earlier run; errors from SetOutput are swallowed so the
            // original error is reported.
            if (method is not null)
            {
                foreach (var p in method.Outputs)
                {
                    try
                    {
                        bag.SetOutput(p.Name, default);
                    }
                    catch
                    {
                    }
                }
            }
            // Unwraps nested reflection wrappers so the reported message is the script's own
            // exception message.
            while (ex is TargetInvocationException && ex.InnerException is not null)
            {
                ex = ex.InnerException;
            }
                // Only ScriptCompileException gives "compile_error"; a missing Run, a type
                // mismatch or an exception inside Run all give "error".
                return new RunResult(
                        ex is ScriptCompileException ? "compile_error" : "error",
                        stopwatch.ElapsedMilliseconds,
                        ex.Message,
                        [.. compiler.Messages]);
            }
        }
    }

/// <summary>
/// Executes one frame of a script, reusing the given instance.
/// </summary>
    public RunResult ExecuteFrame(string projectFolder, string entryFile, IPortBag bag, ref object? instance, out bool done)
    {
        var stopwatch = Stopwatch.StartNew();
        // Stays false on any failure, since Invoke is the only step that sets it.
        done = false;
        lock (compiler.Gate)
        {
            ScriptRunMethod? method = null;
            try
            {
                var project = compiler.CompileProject(projectFolder);
                var type = project.ResolveEntryType(entryFile);
                method = ScriptRunMethod.Find(type);
                // Recompiling loads a new type, so an instance of the old type is disposed and
                // replaced; because instance is passed by ref, the caller receives the new one.
                if (instance is not null && instance.GetType() != method.DeclaringType)
                {
                    ScriptRunMethod.Release(instance);
                    instance = null;
                }
                instance ??= method.CreateInstance();
            // The instance is not released here, even after an error; it stays with the caller for
            // the next frame.
            var text = method.Invoke(bag, instance, out done);
            return new RunResult("ok", stopwatch.ElapsedMilliseconds, null, [.. compiler.Messages])
                {
                    StatusLine = text
                };
            }
    catch (Exception ex)
    {
            if (method is not null)
            {
                foreach (var p in method.Outputs)
                {
                    try
                    {
                        bag.SetOutput(p.Name, default);
                    }
                    catch
                    {
                    }
                }
            }
            while (ex is TargetInvocationException && ex.InnerException is not null)
            {
                ex = ex.InnerException;
            }
                return new RunResult(
                        ex is ScriptCompileException ? "compile_error" : "error",
                        stopwatch.ElapsedMilliseconds,
                        ex.Message,
                        [.. compiler.Messages]);
            }
        }
    }

    /// <summary>
    /// Returns ports for a script without executing it.
    /// </summary>
    public PortDescriptor[] Describe(string projectFolder, string entryFile)
    {
        lock (compiler.Gate)
        {
            // Compiles and resolves the type but never creates an instance or calls Run.
            return ScriptRunMethod.Describe(compiler.CompileProject(projectFolder).ResolveEntryType(entryFile));
        }
    }

    /// <summary>
    /// Lists operations from component entry files.
    /// </summary>
    public OperationInfo[] ListOperations(string projectFolder)
    {
        lock (compiler.Gate)
        {
            var project = compiler.CompileProject(projectFolder);
            var list = new List<OperationInfo>();
            // Only entry files whose key starts with "Components/" (any case) are listed; GetType
            // with throwOnError true makes an unresolvable type name throw out of this method.
            foreach (var item in project.EntryCandidates.Where(p => p.Key.StartsWith("Components/", StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var typeName in item.Value)
                {
                    var type = project.Assembly.GetType(typeName, true)!;
                    // Abstract types, open generics and types with no public instance Run are
                    // skipped, which is the same condition under which Find would fail.
                    if (type.IsAbstract || type.ContainsGenericParameters || !type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Any(m => m.Name == "Run"))
                    {
                        continue;
                    }
                    list.Add(new OperationInfo(item.Key, typeName, Metadata("Name", type.Name), Metadata("Category", ""), Metadata("Description", ""), ScriptRunMethod.Describe(type))
                    {
                        IsSolver = ScriptRunMethod.Find(type).IsSolver
                    });

                    // Reads only public static const string fields, such as public const string
                    // Category = "Mesh"; anything else, or a null constant, falls back to the type
                    // name for Name and to an empty string otherwise.
                    string Metadata(string field, string fallback)
                    {
                        var fi = type.GetField(field, BindingFlags.Public | BindingFlags.Static);
                        return fi is { IsLiteral: true } && fi.FieldType == typeof(string)
                            ? (string?)fi.GetRawConstantValue() ?? fallback
                            : fallback;
                    }
                }
            }
            // Sorted by Category, then Name, with the default string comparer.
            return [.. list.OrderBy(o => o.Category).ThenBy(o => o.Name)];
        }
    }
}
