// Example host for the Tekla plug-in: Tekla's part only. It builds a small model (a column and a beam in
// one assembly, a 3D view, a drawing), loads the plug-in assembly, finds the [Plugin] class and runs it
// as Tekla does: DefineInput shows the plug-in's form (the action named on the command line is clicked
// in it), then Run.
//   mono TeklaHost.exe [--plugin Evvirel.Tekla.dll] [Expor|IssueTracker|NewIssue]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Plugins;

namespace TeklaHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvirel.Tekla.dll");
            string action = "Expor";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--plugin" && i + 1 < args.Length) plugin = args[++i];
                else action = args[i];
            }

            BuildModel();
            Console.WriteLine($"Model {Tekla.Structures.Model.Model.Store.Info.ModelName}: {Tekla.Structures.Model.Model.Store.Objects.Count} objects");
            try
            {
                var asm = System.Reflection.Assembly.LoadFrom(plugin);
                var type = asm.GetTypes().First(t => t.GetCustomAttribute<PluginAttribute>() != null);
                var instance = (PluginBase)Activator.CreateInstance(type);
                // Tekla shows the form; the user clicks the action's button.
                Application.Idle += ClickWhenShown;
                void ClickWhenShown(object s, EventArgs e)
                {
                    var form = Application.OpenForms.OfType<Form>().FirstOrDefault();
                    var button = form?.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<Button>()).FirstOrDefault(b => b.Tag?.ToString() == action);
                    if (form == null) return;
                    Application.Idle -= ClickWhenShown;
                    if (button == null) { Console.Error.WriteLine($"Unknown action {action}: the plug-in's form has no button for it"); Environment.Exit(2); }
                    button.PerformClick();
                }
                var input = instance.DefineInput();
                bool ok = instance.Run(input);
                Console.WriteLine($"Plugin {type.FullName} {action}: {ok}");
                return ok ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Plugin {plugin} failed: {(e is TargetInvocationException t ? t.InnerException : e)}");
                return 2;
            }
        }

        static void BuildModel()
        {
            Tekla.Structures.Model.Model.Store = new ModelStore { Info = new ModelInfo { ModelName = "example.db1", ModelPath = Path.GetTempPath() } };
            var column = new Beam(new Point(0, 0, 0), new Point(0, 0, 3000)) { Name = "COLUMN", Material = new Material { MaterialString = "S275" } };
            column.Solid = Solid.Box(new Point(-150, -150, 0), new Point(150, 150, 3000));
            var beam = new Beam(new Point(0, 0, 3000), new Point(6000, 0, 3000)) { Name = "BEAM", Material = new Material { MaterialString = "S355" } };
            beam.Solid = Solid.Box(new Point(0, -100, 2800), new Point(6000, 100, 3000));
            column.Insert();
            beam.Insert();
            var assembly = new Tekla.Structures.Model.Assembly { Name = "FRAME", AssemblyNumber = new NumberingSeries("A", 1) };
            assembly.SetMainPart(column);
            assembly.Add(beam);
            assembly.Insert();
            Tekla.Structures.Model.UI.ViewHandler.Views.Add(new Tekla.Structures.Model.UI.View { Name = "3d" });
            DrawingHandler.Drawings.Add(new Drawing { Name = "GA", Mark = "[A1]", Title1 = "Ground floor" });
        }
    }
}
