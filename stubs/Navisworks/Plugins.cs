// Stand-in for the Navisworks API (Autodesk.Navisworks.Api.Plugins): plug-in base classes and the
// attributes that declare plug-ins, ribbons and commands. The host (a test or example) creates the
// plug-in, calls OnLoaded, then ExecuteCommand for a ribbon button as Navisworks does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Plugins
{
    public abstract class Plugin
    {
        /// <summary>The record Navisworks keeps for this plug-in (from its Plugin attribute).</summary>
        public PluginRecord PluginRecord => Application.Plugins.FindOrAdd(GetType());
    }

    public abstract class EventWatcherPlugin : Plugin
    {
        public abstract void OnLoaded();
        public abstract void OnUnloading();
    }

    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string name, params string[] parameters);
        public virtual CommandState CanExecuteCommand(string name) => new CommandState(true);
        public virtual bool CanExecuteRibbonTab(string name) => true;
        public virtual bool TryShowCommandHelp(string name) => false;
    }

    public abstract class AddInPlugin : Plugin
    {
        public abstract int Execute(params string[] parameters);
    }

    public class CommandState
    {
        public CommandState() { }
        public CommandState(bool isEnabled) { IsEnabled = isEnabled; IsVisible = true; }
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public bool IsChecked { get; set; }
    }

    /// <summary>A loaded plug-in as Navisworks lists it (Application.Plugins.PluginRecords).</summary>
    public class PluginRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DeveloperId { get; set; }
        public string DisplayName { get; set; }
        public Type Type { get; set; }
        public bool IsLoaded => LoadedPlugin != null;
        public Plugin LoadedPlugin { get; internal set; }
        public Plugin LoadPlugin()
        {
            if (LoadedPlugin == null && Type != null) LoadedPlugin = (Plugin)Activator.CreateInstance(Type);
            return LoadedPlugin;
        }
    }

    [Flags]
    public enum AutomationPluginOptions { None = 0, RunReadOnly = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public string Documentation { get; set; }
        public string ProductVersion { get; set; }
        public AutomationPluginOptions Options { get; set; }
        public int ExtendedToolTip { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public string Icon { get; set; }
        public string LargeIcon { get; set; }
        public bool CanToggle { get; set; }
        public bool LoadForCanExecute { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string resourceName) { ResourceName = resourceName; }
        public string ResourceName { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StringsAttribute : Attribute
    {
        public StringsAttribute(string resourceName) { ResourceName = resourceName; }
        public string ResourceName { get; }
    }
}
