using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost
{
    /// <summary>
    /// Does Revit's part and no more: reads the add-in manifest, loads the add-in by name, calls its OnStartup,
    /// opens a model, runs the commands of the buttons the add-in put on the ribbon, lets Revit go idle so raised
    /// external events run, and shuts the add-in down.
    /// Usage: RevitHost [manifest.addin] [model.rvt]
    /// Started by the hub without a model (a scheduled export: the hub sets BELDELIN_CLIENT), Revit opens nothing
    /// and runs no command: it idles until it is closed, the add-in opening what it is asked to. Files on disk
    /// open as the sample model.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var manifest = args.Length > 0 ? args[0] : Path.Combine(dir, "Evvirel.addin");
            var modelPath = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "Sample.rvt");
            if (!File.Exists(manifest)) { Console.Error.WriteLine($"No add-in manifest {manifest}"); return 1; }
            if (args.Length > 1 && !File.Exists(modelPath)) { Console.Error.WriteLine($"No model {modelPath}"); return 1; }

            var addIn = XDocument.Load(manifest).Root.Element("AddIn");
            var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), addIn.Element("Assembly").Value));
            var appType = assembly.GetType(addIn.Element("FullClassName").Value, true);
            var app = (IExternalApplication)Activator.CreateInstance(appType);

            var revit = new Application();
            var controlled = new UIControlledApplication(revit);
            var ui = new UIApplication(revit, controlled);
            Application.AddModelFile(modelPath, SampleModel.Build);
            Application.DefaultModel = SampleModel.Build;
            bool session = args.Length < 2 && Environment.GetEnvironmentVariable("BELDELIN_CLIENT") != null;

            var started = app.OnStartup(controlled);
            Console.WriteLine($"{appType.FullName}.OnStartup: {started}");
            if (started != Result.Succeeded) return 1;
            ui.LoadedApplications.Add(app);
            if (session)
            {
                // Revit's idle loop on its UI thread: raised external events and Idling handlers run between messages
                var idle = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(50), System.Windows.Threading.DispatcherPriority.Background,
                    (s, e) => ui.RaiseIdling(), System.Windows.Threading.Dispatcher.CurrentDispatcher);
                idle.Start();
                System.Windows.Threading.Dispatcher.Run();
                return 0;
            }

            var uiDoc = ui.OpenAndActivateDocument(modelPath);
            Console.WriteLine($"opened {uiDoc.Document.Title}: {new FilteredElementCollector(uiDoc.Document).GetElementCount()} elements");
            ui.RaiseIdling();

            foreach (var button in controlled.RibbonPanels.SelectMany(p => p.GetItems()).OfType<PushButton>())
            {
                var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(button.ClassName, true));
                var message = "";
                var result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
                ui.RaiseIdling();
                Console.WriteLine($"{button.Name} ({button.ClassName}): {result} {message}");
            }

            Console.WriteLine($"{appType.FullName}.OnShutdown: {app.OnShutdown(controlled)}");
            return 0;
        }
    }
}
