// Example host for the Navisworks plug-in: Navisworks' part only. It builds a small model, opens it as
// the main document, loads the plug-in assembly, calls OnLoaded on its event-watcher plug-ins and
// presses ribbon buttons (CommandHandlerPlugin.ExecuteCommand with the button's command id).
//   mono NavisworksHost.exe [--plugin Evvirel.Navisworks.dll] [--nwd path.nwd] ID_Tab_1_Panel_1_Button_1 ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Plugins;

namespace NavisworksHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvirel.Navisworks.dll");
            string nwd = Path.Combine(Path.GetTempPath(), "example.nwd");
            var buttons = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--plugin" && i + 1 < args.Length) plugin = args[++i];
                else if (args[i] == "--nwd" && i + 1 < args.Length) nwd = args[++i];
                else buttons.Add(args[i]);
            }

            var doc = ExampleModel.Build(nwd);
            Application.Open(doc);
            Console.WriteLine($"Model {nwd}: {doc.Models.RootItemDescendantsAndSelf.Count()} items, {doc.GetClash().TestsData.Tests.Count} clash test(s)");

            Assembly asm;
            try { asm = Assembly.LoadFrom(plugin); }
            catch (Exception e) { Console.Error.WriteLine($"loading {plugin} failed: {e.Message}"); return 2; }

            var host = new PluginHost(asm);
            host.Load();
            int failed = 0;
            foreach (var b in buttons)
            {
                try { Console.WriteLine($"Button {b}: {host.Press(b)}"); }
                catch (Exception e) { failed++; Console.Error.WriteLine($"Button {b} failed: {(e is TargetInvocationException t ? t.InnerException : e)}"); }
            }
            host.Unload();
            return failed == 0 ? 0 : 1;
        }
    }

    /// <summary>What Navisworks does with a plug-in assembly: registers its [Plugin] classes, loads the
    /// event watchers (OnLoaded) and sends ribbon commands to the command handlers.</summary>
    public sealed class PluginHost
    {
        readonly List<EventWatcherPlugin> watchers = new List<EventWatcherPlugin>();
        readonly List<CommandHandlerPlugin> handlers = new List<CommandHandlerPlugin>();

        public PluginHost(Assembly asm)
        {
            foreach (var t in asm.GetTypes().Where(t => !t.IsAbstract && t.GetCustomAttribute<PluginAttribute>(false) != null))
            {
                var record = Application.Plugins.FindOrAdd(t);
                // Navisworks loads one instance of each plug-in class; a class deriving from another plug-in is its own record.
                if (typeof(EventWatcherPlugin).IsAssignableFrom(t) && t.BaseType == typeof(EventWatcherPlugin)) watchers.Add((EventWatcherPlugin)record.LoadPlugin());
                else if (typeof(CommandHandlerPlugin).IsAssignableFrom(t)) handlers.Add((CommandHandlerPlugin)record.LoadPlugin());
            }
        }

        public void Load() { foreach (var w in watchers) w.OnLoaded(); }
        public void Unload() { foreach (var w in watchers) w.OnUnloading(); }

        /// <summary>A ribbon button: the handler that declares the command, if it may run now.</summary>
        public string Press(string commandId)
        {
            foreach (var h in handlers)
            {
                var cmds = h.GetType().GetCustomAttributes<CommandAttribute>().Select(c => c.Id);
                if (!cmds.Contains(commandId)) continue;
                var state = h.CanExecuteCommand(commandId);
                if (!state.IsEnabled) return "disabled";
                return "returned " + h.ExecuteCommand(commandId);
            }
            throw new ArgumentException("no plug-in declares command " + commandId);
        }
    }

    /// <summary>The example model: a storey with two walls and a slab from Revit, a duct and a pipe from
    /// another model crossing the first wall, a grid, two saved viewpoints and a clash test.</summary>
    public static class ExampleModel
    {
        public static Document Build(string fileName)
        {
            var doc = new Document { FileName = fileName, Title = Path.GetFileName(fileName), Units = Units.Meters };

            var arch = new ModelItem("architecture.rvt", "File", "LcOaPartition");
            var level = arch.Add(new ModelItem("Level 1", "Level", "LcRevitLayer") { IsLayer = true });
            var wallA = level.Add(Element("Basic Wall 200", "Walls", 101, Box(0, 0, 0, 10, 0.2, 3)));
            var wallB = level.Add(Element("Basic Wall 200", "Walls", 102, Box(0, 0, 0, 0.2, 8, 3)));
            var slab = level.Add(Element("Floor 300", "Floors", 103, Box(0, 0, -0.3, 10, 8, 0)));
            doc.Models.Add(new Model(Path.ChangeExtension(fileName, null) + "_architecture.rvt", arch));

            var mep = new ModelItem("mep.nwc", "File", "LcOaPartition");
            var system = mep.Add(new ModelItem("Supply", "Group", "LcOaGroup") { IsCollection = true });
            var duct = system.Add(Element("Duct 400x300", "Ducts", 201, Box(4, -1, 2, 4.4, 2, 2.3)));
            var pipe = system.Add(Element("Pipe 50", "Pipes", 202, Box(7, -1, 1, 7.05, 1, 1.05)));
            doc.Models.Add(new Model(Path.ChangeExtension(fileName, null) + "_mep.nwc", mep));

            var grid = new GridSystem { DisplayName = "Grid" };
            grid.Levels.Add(new GridLevel("Level 1", 0));
            grid.Levels.Add(new GridLevel("Level 2", 3));
            grid.Lines.Add(new GridLine("A", new Point3D(0, 0, 0), new Vector3D(0, 1, 0)));
            grid.Lines.Add(new GridLine("B", new Point3D(5, 0, 0), new Vector3D(0, 1, 0)));
            grid.Lines.Add(new GridLine("1", new Point3D(0, 0, 0), new Vector3D(1, 0, 0)));
            doc.Grids.Systems.Add(grid);

            var views = new FolderItem("Views");
            views.Children.Add(new SavedViewpoint(Camera(new Point3D(20, -15, 12), new Point3D(5, 4, 1))) { DisplayName = "Overview" });
            views.Children.Add(new SavedViewpoint(Camera(new Point3D(4, -6, 2), new Point3D(4, 0, 2))) { DisplayName = "Duct" });
            doc.SavedViewpoints.RootItem.Children.Add(views);
            doc.CurrentViewpoint.CopyFrom(((SavedViewpoint)views.Children[0]).Viewpoint);

            var test = new ClashTest { DisplayName = "Walls vs Services", TestType = ClashTestType.Hard, Tolerance = 0.01 };
            test.SelectionA.Selection.CopyFrom(new[] { level });
            test.SelectionB.Selection.CopyFrom(new[] { system });
            var clash = doc.GetClash();
            clash.TestsData.TestsAddCopy(test);
            clash.TestsData.TestsRunTest(test);
            return doc;
        }

        static ModelItem Element(string name, string category, long elementId, Func<ModelItem, ModelGeometry> geometry)
        {
            var item = new ModelItem(name, category, "LcRevitInstance");
            item.PropertyCategories.Add(PropertyCategoryNames.RevitElementId, "Element ID")
                .Add(DataPropertyNames.RevitElementIdValue, "Value", VariantData.FromDisplayString(elementId.ToString()));
            item.PropertyCategories.Add("LcRevitData_Element", "Element")
                .Add("LcRevitPropertyElementCategory", "Category", VariantData.FromDisplayString(category));
            geometry(item);
            return item;
        }

        /// <summary>An axis-aligned box as 12 triangles.</summary>
        static Func<ModelItem, ModelGeometry> Box(double x0, double y0, double z0, double x1, double y1, double z1) => item =>
        {
            var p = new[] { x0, y0, z0, x1, y0, z0, x1, y1, z0, x0, y1, z0, x0, y0, z1, x1, y0, z1, x1, y1, z1, x0, y1, z1 };
            var t = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            return new ModelGeometry(item, p, t);
        };

        static Viewpoint Camera(Point3D eye, Point3D target)
        {
            var vp = new Viewpoint { Position = eye };
            vp.PointAt(target);
            vp.AlignUp(new Vector3D(0, 0, 1));
            return vp;
        }
    }
}
