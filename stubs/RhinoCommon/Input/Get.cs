// Stand-in for RhinoCommon (no registry serves it): only the members brireVik calls, plain working behaviour.
// Getters answered on the command line: each prompt takes the next answer line (RhinoApp's command-line input).
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Rhino.Input
{
    public enum GetResult { NoResult, Cancel, Nothing, Option, Number, Point, Object, String }

    public static class RhinoGet
    {
        /// <summary>An empty answer keeps the default; an answer out of range or not a whole number asks again.</summary>
        public static Result GetInteger(string prompt, bool acceptNothing, ref int outputNumber, int lowerLimit, int upperLimit)
        {
            for (;;)
            {
                var answer = RhinoApp.Ask($"{prompt} <{outputNumber}>");
                if (answer is null) return Result.Cancel;
                if (answer.Length == 0) return Result.Success;
                if (int.TryParse(answer, out var value) && value >= lowerLimit && value <= upperLimit) { outputNumber = value; return Result.Success; }
                RhinoApp.WriteLine($"Enter a whole number from {lowerLimit} to {upperLimit}.");
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass : IDisposable
    {
        readonly List<string> options = [];
        protected string prompt = "";
        protected bool acceptNothing;
        public GetResult Result { get; protected set; } = GetResult.NoResult;
        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void AcceptNothing(bool enable) => acceptNothing = enable;
        /// <summary>Adds a command-line option; returns its index, counted from 1.</summary>
        public int AddOption(string englishName) { options.Add(englishName); return options.Count; }
        public int OptionIndex() { return optionIndex; }
        int optionIndex;
        /// <summary>Cancel when the get was cancelled, Success otherwise.</summary>
        public Commands.Result CommandResult() => Result == GetResult.Cancel ? Commands.Result.Cancel : Commands.Result.Success;

        /// <summary>The prompt with its options, as the command line shows it.</summary>
        protected string Prompt => options.Count == 0 ? prompt : $"{prompt} ( {string.Join(" ", options)} )";
        /// <summary>Sets Option when the answer names one (a unique prefix, any case).</summary>
        protected bool TryOption(string answer)
        {
            var matches = options.Select((name, i) => (name, i)).Where(o => o.name.StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToArray();
            var exact = matches.Where(o => o.name.Equals(answer, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (exact.Length == 1) matches = exact;
            if (matches.Length != 1) return false;
            optionIndex = matches[0].i + 1;
            Result = GetResult.Option;
            return true;
        }
        public virtual void Dispose() { }
    }

    public class GetOption : GetBaseClass
    {
        /// <summary>An option's name picks it; an empty answer is Nothing when accepted, else Cancel.</summary>
        public GetResult Get()
        {
            for (;;)
            {
                var answer = RhinoApp.Ask(Prompt);
                if (answer is null) return Result = GetResult.Cancel;
                if (answer.Length == 0) return Result = acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                if (TryOption(answer)) return Result;
                RhinoApp.WriteLine($"Unknown command option \"{answer}\".");
            }
        }
    }

    /// <summary>Objects are named on the command line by id, a part as id:Kind:index (e.g. id:MeshFace:2).
    /// With pre-selection enabled, objects already selected answer without a prompt.</summary>
    public class GetObject : GetBaseClass
    {
        readonly List<ObjRef> picked = [];
        bool preSelect;
        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool SubObjectSelect { get; set; }
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => preSelect = enable;
        public int ObjectCount => picked.Count;
        public ObjRef Object(int index) => picked[index];
        public ObjRef[] Objects() => [.. picked];

        public GetResult Get() => GetMultiple(1, 1);
        /// <summary>One answer line selects; it needs at least minimum objects and keeps at most maximum (0: no limit).</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) return Result = GetResult.Cancel;
            if (preSelect)
            {
                var selected = doc.Objects.Where(o => o.IsSelected(false) != 0 && Accepts(o)).Select(o => new ObjRef(o)).ToList();
                if (selected.Count >= Math.Max(1, minimumNumber) && (maximumNumber == 0 || selected.Count <= maximumNumber))
                {
                    picked.AddRange(selected);
                    return Result = GetResult.Object;
                }
            }
            // There is no viewport to click in: the command line lists what a click could take.
            var takes = doc.Objects.Where(Accepts).ToArray();
            RhinoApp.WriteLine(takes.Length == 0 ? "No object in the document is of a kind this selection takes." :
                "Objects it takes: " + string.Join(", ", takes.Take(20).Select(o => $"{o.Id} ({o.ObjectType})")) +
                (takes.Length > 20 ? $", and {takes.Length - 20} more" : "") + (SubObjectSelect ? "; name a part as id:Kind:index." : "."));
            for (;;)
            {
                var answer = RhinoApp.Ask(Prompt);
                if (answer is null) return Result = GetResult.Cancel;
                if (answer.Length == 0) return Result = acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                if (TryOption(answer)) return Result;
                var found = answer.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(token => Find(doc, token)).ToList();
                if (found.Count >= Math.Max(1, minimumNumber) && found.All(r => r is not null))
                {
                    foreach (var reference in found.Take(maximumNumber == 0 ? found.Count : maximumNumber))
                    {
                        if (reference!.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.InvalidType) reference.Object()!.Select(true);
                        else reference.Object()!.SelectSubObject(reference.GeometryComponentIndex, true, true, true);
                        picked.Add(reference);
                    }
                    return Result = GetResult.Object;
                }
                if (found.Count < minimumNumber) RhinoApp.WriteLine($"Select at least {minimumNumber} object(s).");
            }
        }

        bool Accepts(RhinoObject obj) => (GeometryFilter & obj.ObjectType) != 0;

        ObjRef? Find(RhinoDoc doc, string token)
        {
            var parts = token.Split(':');
            if (!Guid.TryParse(parts[0], out var id) || doc.Objects.FindId(id) is not { } obj) { RhinoApp.WriteLine($"No object {parts[0]} in the document."); return null; }
            if (parts.Length == 1)
            {
                if (Accepts(obj)) return new ObjRef(obj);
                RhinoApp.WriteLine($"{parts[0]} is a {obj.ObjectType}, which this selection does not take.");
                return null;
            }
            if (SubObjectSelect && parts.Length == 3 && Enum.TryParse<ComponentIndexType>(parts[1], true, out var kind) &&
                int.TryParse(parts[2], out var index) && obj.Geometry.HasComponent(new(kind, index)) && (GeometryFilter & (obj.ObjectType | Filter(kind))) != 0)
                return new ObjRef(obj, new(kind, index));
            RhinoApp.WriteLine($"{token} is not a part this selection takes.");
            return null;
        }

        static ObjectType Filter(ComponentIndexType kind) => kind switch
        {
            ComponentIndexType.BrepVertex => ObjectType.BrepVertex,
            ComponentIndexType.BrepEdge => ObjectType.EdgeFilter,
            ComponentIndexType.BrepFace => ObjectType.Surface,
            ComponentIndexType.MeshVertex or ComponentIndexType.MeshTopologyVertex => ObjectType.MeshVertex,
            ComponentIndexType.MeshTopologyEdge => ObjectType.MeshEdge,
            ComponentIndexType.MeshFace => ObjectType.MeshFace,
            ComponentIndexType.SubdVertex or ComponentIndexType.SubdEdge or ComponentIndexType.SubdFace => ObjectType.SubD,
            _ => ObjectType.None
        };
    }
}
