// Stand-in for RhinoCommon (no registry serves it): only the members brireVik calls, plain working behaviour.
using System.Text.Json;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        PersistentSettings? settings;
        /// <summary>The class's Guid attribute, as Rhino identifies plug-ins by it.</summary>
        public Guid Id => GetType().GUID;
        public string Name => GetType().Assembly.GetName().Name ?? GetType().Name;
        /// <summary>This plug-in's folder under the stand-in's home (BRIREVIK_RHINO_HOME, else ~/.brirevik-rhino).</summary>
        public string SettingsDirectory => Path.Combine(HomeDirectory, "Plug-ins", $"{Name} ({Id})");
        /// <summary>Kept in SettingsDirectory/settings.json, written on every change, so they survive a restart.</summary>
        public PersistentSettings Settings => settings ??= PersistentSettings.Load(Path.Combine(SettingsDirectory, "settings.json"));

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() => settings?.Save();

        public static string HomeDirectory => Environment.GetEnvironmentVariable("BRIREVIK_RHINO_HOME") is { Length: > 0 } home
            ? home : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".brirevik-rhino");

        internal LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = "";
            return OnLoad(ref errorMessage);
        }
        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino
{
    /// <summary>String settings kept in a JSON file.</summary>
    public sealed class PersistentSettings
    {
        readonly string path;
        readonly SortedDictionary<string, string> values;
        PersistentSettings(string path, SortedDictionary<string, string> values) { this.path = path; this.values = values; }

        /// <summary>
        /// The stub keeps settings in a JSON file of string pairs, whereas Rhino keeps plug-in
        /// settings in an XML file.
        /// </summary>
        internal static PersistentSettings Load(string path) => new(path, new(File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [], StringComparer.Ordinal));

        public IReadOnlyCollection<string> Keys { get { lock (values) return [.. values.Keys]; } }
        public string GetString(string key, string defaultValue) { lock (values) return values.GetValueOrDefault(key, defaultValue); }
        public bool TryGetString(string key, out string value) { lock (values) return values.TryGetValue(key, out value!); }
        /// <summary>
        /// The stub writes the file on every change, whereas Rhino writes plug-in settings when it
        /// saves them, such as at shutdown.
        /// </summary>
        public void SetString(string key, string value) { lock (values) values[key] = value; Save(); }
        public bool DeleteItem(string key) { bool removed; lock (values) removed = values.Remove(key); if (removed) Save(); return removed; }

        internal void Save()
        {
            string json;
            lock (values) json = JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true });
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, json);
        }
    }
}
