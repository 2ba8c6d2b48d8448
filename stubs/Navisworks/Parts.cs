// Stand-in for the Navisworks API (Autodesk.Navisworks.Api.ApplicationParts and small namespaces):
// the application's GUI, plug-in list and version.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api.ApplicationParts
{
    public class ApplicationGui
    {
        public System.Windows.Forms.IWin32Window MainWindow { get; set; }
        public bool IsVisible { get; set; } = true;
        public IntPtr MainWindowHandle => IntPtr.Zero;
        readonly Dictionary<string, bool> dockPanes = new Dictionary<string, bool>();
        public bool GetDockPanePluginVisibility(string pluginId) => dockPanes.TryGetValue(pluginId, out var v) && v;
        public void SetDockPanePluginVisibility(string pluginId, bool visible) => dockPanes[pluginId] = visible;
    }

    public class ApplicationPlugins
    {
        readonly List<PluginRecord> records = new List<PluginRecord>();
        public IReadOnlyList<PluginRecord> PluginRecords => records;
        public PluginRecord FindPlugin(string id) => records.FirstOrDefault(r => r.Id == id);

        /// <summary>Registers a plug-in class as Navisworks does on start (from its Plugin attribute).</summary>
        public PluginRecord FindOrAdd(Type type)
        {
            var a = (PluginAttribute)Attribute.GetCustomAttribute(type, typeof(PluginAttribute));
            var id = a == null ? type.FullName : a.Name + "." + a.DeveloperId;
            var r = records.FirstOrDefault(x => x.Type == type);
            if (r == null) records.Add(r = new PluginRecord { Id = id, Name = a?.Name ?? type.Name, DeveloperId = a?.DeveloperId, DisplayName = a?.DisplayName, Type = type });
            return r;
        }
        /// <summary>A record of a plug-in not backed by a class here (another vendor's, by id).</summary>
        public void AddRecord(string id) { if (records.All(r => r.Id != id)) records.Add(new PluginRecord { Id = id, Name = id }); }
    }

    public class ApplicationVersion
    {
        public string RuntimeProductName { get; set; } = "Navisworks Manage 2024";
        public int ApiMajor { get; set; } = 21;
        public int ApiMinor { get; set; }
    }
}
namespace Autodesk.Navisworks.Api.Automation
{
    public class AutomationException : Exception { public AutomationException(string message) : base(message) { } }
}



namespace stdole
{
    // Stand-in for stdole.dll's IPictureDisp (the OLE picture a clash result's CreatePicture returns):
    // Handle is the bitmap handle.
    public interface IPictureDisp
    {
        int Handle { get; }
        int Width { get; }
        int Height { get; }
    }
}
