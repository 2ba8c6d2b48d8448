// Example host for the AutoCAD plug-in: AutoCAD's part only. It builds a small drawing, opens it as the
// active document, loads the plug-in assembly (as NETLOAD does), initialises it and runs commands.
//   mono AutoCADHost.exe [--plugin Evvirel.Autocad.dll] [--dwg path.dwg] COMMAND...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AutoCADHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvirel.Autocad.dll");
            string dwg = Path.Combine(Path.GetTempPath(), "example.dwg");
            var commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--plugin" && i + 1 < args.Length) plugin = args[++i];
                else if (args[i] == "--dwg" && i + 1 < args.Length) dwg = args[++i];
                else commands.Add(args[i]);
            }

            var db = ExampleDrawing.Build();
            db.SaveAs(dwg, DwgVersion.Current); // a saved drawing: unsaved ones are not exported
            Application.DocumentManager.AddDocument(dwg, db);
            Console.WriteLine($"Drawing {dwg}: {db.ApproxNumObjects} objects");

            Assembly asm;
            try { asm = Assembly.LoadFrom(plugin); }
            catch (System.Exception e) { Console.Error.WriteLine($"NETLOAD {plugin} failed: {e.Message}"); return 2; }

            var host = new PluginHost(asm);
            host.Initialize();
            int failed = 0;
            foreach (var c in commands)
            {
                try { host.Run(c); DoEvents(); Console.WriteLine($"Command: {c} done"); }
                catch (System.Exception e) { failed++; Console.Error.WriteLine($"Command: {c} failed: {(e is TargetInvocationException t ? t.InnerException : e)}"); }
            }
            host.Terminate();
            return failed == 0 ? 0 : 1;
        }

        /// <summary>AutoCAD's UI thread runs its message loop between commands: the work the plug-in
        /// queued on its dispatcher runs then.</summary>
        static void DoEvents()
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
    }

    /// <summary>What AutoCAD does with a .NET plug-in: initialise its extension applications and dispatch
    /// command names to [CommandMethod] methods (one instance of each command class per document).</summary>
    public sealed class PluginHost
    {
        private readonly List<IExtensionApplication> m_apps = new List<IExtensionApplication>();
        private readonly Dictionary<string, MethodInfo> m_commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        public PluginHost(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var declared = asm.GetCustomAttributes<ExtensionApplicationAttribute>().Select(a => a.Type).ToList();
            foreach (var t in declared.Count > 0 ? declared : types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
                m_apps.Add((IExtensionApplication)Activator.CreateInstance(t, true));
            var commandClasses = asm.GetCustomAttributes<CommandClassAttribute>().Select(a => a.Type).ToList();
            foreach (var t in commandClasses.Count > 0 ? commandClasses : types.ToList())
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance))
                    foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>())
                        m_commands[a.GlobalName] = m;
        }

        public IEnumerable<string> Commands => m_commands.Keys;

        public void Initialize() { foreach (var a in m_apps) a.Initialize(); }
        public void Terminate() { foreach (var a in m_apps) a.Terminate(); }

        public void Run(string command)
        {
            if (!m_commands.TryGetValue(command, out var m)) throw new ArgumentException("Unknown command: " + command);
            object target = null;
            if (!m.IsStatic && !m_instances.TryGetValue(m.DeclaringType, out target))
                m_instances[m.DeclaringType] = target = Activator.CreateInstance(m.DeclaringType, true);
            m.Invoke(target, new object[0]);
            Application.RaiseIdle();
        }
    }

    /// <summary>The example drawing: a block reference to a two-box block, a pipe run linked to the Plant 3D
    /// project's piping data, a Civil 3D TIN surface, and a sheet layout with a viewport.</summary>
    public static class ExampleDrawing
    {
        public static Database Build()
        {
            var db = new Database(true, true);
            HostApplicationServices.WorkingDatabase = db;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                var equipment = new LayerTableRecord { Name = "Equipment", Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1) };
                layers.Add(equipment);

                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var pump = new BlockTableRecord { Name = "PUMP" };
                bt.Add(pump);
                var body = new Solid3d(); pump.AppendEntity(body); body.CreateBox(2, 1, 1);
                var motor = new Solid3d(); pump.AppendEntity(motor); motor.CreateBox(1, 1, 1); motor.TransformBy(Matrix3d.Displacement(new Vector3d(1.5, 0, 0)));

                var ms = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var pumpRef = new BlockReference(new Point3d(10, 5, 0), pump.ObjectId);
                ms.AppendEntity(pumpRef);
                pumpRef.Layer = "Equipment";

                var pipe = new Solid3d(); ms.AppendEntity(pipe); pipe.CreateBox(6, 0.2, 0.2);
                pipe.TransformBy(Matrix3d.Displacement(new Vector3d(14, 5, 0.5)));
                var plant = new Autodesk.ProcessPower.ProjectManager.PlantProject(Path.Combine(Path.GetTempPath(), "ExamplePlant", "Project.xml"), "ExamplePlant");
                var piping = new Autodesk.ProcessPower.ProjectManager.Project(plant, "Piping");
                plant.ProjectParts.Add(piping);
                piping.AddPnPDrawingFile("Plant 3D Models/example.dwg");
                piping.DataLinksManager.Link(pipe.ObjectId, new[]
                {
                    new KeyValuePair<string, string>("PnPClassName", "Pipe"),
                    new KeyValuePair<string, string>("Size", "6\""),
                    new KeyValuePair<string, string>("Spec", "CS300"),
                    new KeyValuePair<string, string>("LineNumberTag", "P-1001"),
                });
                Autodesk.ProcessPower.PlantInstance.PlantApplication.SetCurrentProject(plant, false);

                var ground = new Autodesk.Civil.DatabaseServices.TinSurface { Name = "Ground" };
                ms.AppendEntity(ground);
                ground.AddTriangle(new Point3d(0, 0, 0), new Point3d(20, 0, 1), new Point3d(20, 20, 2));
                ground.AddTriangle(new Point3d(0, 0, 0), new Point3d(20, 20, 2), new Point3d(0, 20, 1));

                var sheetId = LayoutManager.Current.CreateLayout("Sheet1");
                var sheet = (Layout)tr.GetObject(sheetId, OpenMode.ForRead);
                var ps = (BlockTableRecord)tr.GetObject(sheet.BlockTableRecordId, OpenMode.ForWrite);
                ps.AppendEntity(new Viewport { CenterPoint = new Point3d(210, 148, 0), Width = 400, Height = 280, ViewCenter = new Point3d(10, 10, 0), ViewHeight = 30 });
                tr.Commit();
            }
            db.Insunits = UnitsValue.Meters;
            return db;
        }
    }
}
