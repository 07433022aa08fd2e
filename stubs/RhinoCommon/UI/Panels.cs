// Stand-in for RhinoCommon (no registry serves it): only the members brireVik calls, plain working behaviour.
// Panels: a registered panel class gets one instance while it is open; the command line says when it opens and closes.
using System.Reflection;
using Rhino.PlugIns;
using Rhino.UI.Controls;

namespace Rhino.UI
{
    public enum PanelType { PerDoc, System }
    public enum ShowPanelReason { Show, Hide }

    /// <summary>Optional for a panel class: told when it is shown, hidden, or about to close.</summary>
    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        static readonly List<PanelHost> hosts = [];

        /// <summary>Registers a panel class; its icon must be an embedded resource of the given assembly.</summary>
        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, Assembly iconAssembly, string iconResourceName, PanelType panelStyle)
        {
            if (iconAssembly.GetManifestResourceInfo(iconResourceName) is null)
                RhinoApp.WriteLine($"Panel \"{caption}\": icon resource {iconResourceName} is missing from {iconAssembly.GetName().Name}.");
            hosts.RemoveAll(h => h.PanelType == panelType);
            hosts.Add(new(plugIn, panelType, caption, panelStyle));
        }
        public static IReadOnlyList<PanelHost> Registered => [.. hosts];

        /// <summary>Shows the panel, creating its instance if it has none: with the active document's serial number
        /// when its class takes a uint, with the plug-in when it takes one, else with no arguments.</summary>
        public static void OpenPanel(Type panelType)
        {
            if (Find(panelType) is not { } host) { RhinoApp.WriteLine($"No panel {panelType.Name} is registered."); return; }
            if (host.Instance is not null) return;
            var serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            host.Instance = panelType.GetConstructor([typeof(uint)]) is { } bySerial ? bySerial.Invoke([serial])
                : panelType.GetConstructors().FirstOrDefault(c => c.GetParameters() is [{ } p] && p.ParameterType.IsInstanceOfType(host.PlugIn)) is { } byPlugIn
                    ? byPlugIn.Invoke([host.PlugIn])
                    : Activator.CreateInstance(panelType)!;
            host.DocumentSerialNumber = serial;
            RhinoApp.WriteLine($"Panel \"{host.Caption}\" opened.");
            (host.Instance as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
        }
        public static void OpenPanel(Guid panelId) { if (hosts.FirstOrDefault(h => h.PanelType.GUID == panelId) is { } host) OpenPanel(host.PanelType); }

        /// <summary>Closes the panel: it is told it is closing, disposed if it can be, and its instance is dropped.</summary>
        public static void ClosePanel(Type panelType)
        {
            if (Find(panelType) is not { Instance: { } instance } host) return;
            host.Instance = null;
            (instance as IPanel)?.PanelClosing(host.DocumentSerialNumber, false);
            (instance as IDisposable)?.Dispose();
            RhinoApp.WriteLine($"Panel \"{host.Caption}\" closed.");
        }
        public static void ClosePanel(Guid panelId) { if (hosts.FirstOrDefault(h => h.PanelType.GUID == panelId) is { } host) ClosePanel(host.PanelType); }

        public static bool IsPanelVisible(Type panelType) => Find(panelType)?.Instance is not null;
        public static bool IsPanelVisible(Guid panelId) => hosts.Any(h => h.PanelType.GUID == panelId && h.Instance is not null);
        /// <summary>The open instance of a panel class, or null.</summary>
        public static object? GetPanel(Type panelType) => Find(panelType)?.Instance;
        public static T? GetPanel<T>() where T : class => GetPanel(typeof(T)) as T;

        static PanelHost? Find(Type panelType) => hosts.FirstOrDefault(h => h.PanelType == panelType);
        internal static void Reset()
        {
            foreach (var host in hosts.ToArray()) ClosePanel(host.PanelType);
            hosts.Clear();
        }
    }

    public static class RhinoEtoApp
    {
        /// <summary>Rhino's main window, the owner of the windows plug-ins open.</summary>
        public static Eto.Forms.Window MainWindow { get; } = new Eto.Forms.Form { Title = "Rhino" };
    }
}

namespace Rhino.UI.Controls
{
    /// <summary>Where Rhino docks a registered panel: its class, caption and the instance while it is open.</summary>
    public sealed class PanelHost(PlugIn plugIn, Type panelType, string caption, PanelType panelStyle)
    {
        public PlugIn PlugIn { get; } = plugIn;
        public Type PanelType { get; } = panelType;
        public string Caption { get; } = caption;
        public PanelType Style { get; } = panelStyle;
        public object? Instance { get; internal set; }
        public uint DocumentSerialNumber { get; internal set; }
    }
}
