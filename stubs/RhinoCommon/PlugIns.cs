// Stand-in for RhinoCommon's Rhino.PlugIns, Rhino.Commands and Rhino.UI (RhinoCommon.dll) and RhinoWindows'
// RhinoWindows.Controls.WpfElementHost (RhinoWindows.dll): loading a plug-in assembly as Rhino does (its one PlugIn
// class created and loaded, its commands registered), running commands, and the panels a plug-in registers and opens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
    public enum LoadPlugInResult { Success = 0, SuccessAlreadyLoaded = 1, ErrorUnknown = 2 }

    public abstract class PlugIn
    {
        private static readonly List<PlugIn> loaded = new List<PlugIn>();
        public Guid Id => GetType().Assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>() is { } g ? new Guid(g.Value) : GetType().GUID;
        public string Name => GetType().Assembly.GetName().Name;
        public Assembly Assembly => GetType().Assembly;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        /// <summary>Loads a plug-in assembly as Rhino does: creates its one PlugIn class, calls OnLoad and registers its commands.</summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            var assembly = Assembly.LoadFrom(path);
            var types = LoadableTypes(assembly);
            var type = types.Single(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            var existing = loaded.FirstOrDefault(p => p.GetType() == type);
            if (existing != null) { plugInId = existing.Id; return LoadPlugInResult.SuccessAlreadyLoaded; }
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            plugInId = plugIn.Id;
            string error = null;
            if (plugIn.OnLoad(ref error) != LoadReturnCode.Success)
                return LoadPlugInResult.ErrorUnknown;
            loaded.Add(plugIn);
            foreach (var t in types.Where(t => typeof(Commands.Command).IsAssignableFrom(t) && !t.IsAbstract))
                Commands.Command.Registered.Add((Commands.Command)Activator.CreateInstance(t));
            return LoadPlugInResult.Success;
        }

        /// <summary>The assembly's types that load (a type over a framework part the process lacks is skipped).</summary>
        static Type[] LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        internal static void ShutdownAll()
        {
            foreach (var p in loaded.ToList()) p.OnShutdown();
            loaded.Clear();
            Commands.Command.Registered.Clear();
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0fffffff }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        internal static readonly List<Command> Registered = new List<Command>();
        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        public Guid Id => GetType().GUID;
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.UI
{
    public static class PanelIds
    {
        public static Guid Layers => new Guid("3610bf83-047d-4f7f-93fd-163ea305b493");
    }

    public static class Panels
    {
        private static readonly Dictionary<Guid, (Type type, string caption, System.Drawing.Icon icon)> registered = new Dictionary<Guid, (Type, string, System.Drawing.Icon)>();
        private static readonly HashSet<Guid> open = new HashSet<Guid>();

        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon) =>
            registered[panelType.GUID] = (panelType, caption, icon);

        /// <summary>Shows a registered panel docked next to another; false for a panel nobody registered.</summary>
        public static bool OpenPanelAsSibling(Guid panelId, Guid siblingPanelId)
        {
            if (!registered.ContainsKey(panelId)) return false;
            open.Add(panelId);
            return true;
        }

        public static bool IsPanelVisible(Guid panelId) => open.Contains(panelId);
    }
}

namespace RhinoWindows.Controls
{
    /// <summary>Hosts a WPF element in a Rhino panel (a Windows Forms control in Rhino; here it holds the element).</summary>
    public class WpfElementHost
    {
        public object Child { get; }
        public WpfElementHost(object wpfElement, object documentRuntimeSerialNumber) { Child = wpfElement; }
    }
}
