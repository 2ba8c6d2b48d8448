// Example host for the MicroStation plug-in: MicroStation's part only. It builds a small design file (a
// 3D model with a slab and a column on two levels, a view group, a sheet model), makes it the active file
// and loads the add-in assembly as "mdl load" does: constructs its AddIn class and calls Run.
//   mono MicroStationHost.exe [--addin Evvirel.Bentley.dll] [--dgn path.dgn]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;

namespace MicroStationHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string addin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evvirel.Bentley.dll");
            string dgn = Path.Combine(Path.GetTempPath(), "example.dgn");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--addin") addin = args[++i];
                else if (args[i] == "--dgn") dgn = args[++i];
            }

            var file = ExampleDesignFile.Build(dgn);
            Session.Instance.Open(file);
            Console.WriteLine($"Design file {dgn}: {file.GetModelIndexCollection().Count()} models, active {Session.Instance.GetActiveDgnModel().ModelName}");

            try
            {
                var asm = Assembly.LoadFrom(addin);
                var type = asm.GetTypes().First(t => typeof(AddIn).IsAssignableFrom(t) && !t.IsAbstract);
                var instance = (AddIn)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { IntPtr.Zero }, null);
                int rc = instance.Load(new string[0]);
                Console.WriteLine($"mdl load {type.FullName}: {rc}");
                return rc;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"mdl load {addin} failed: {(e is TargetInvocationException t ? t.InnerException : e)}");
                return 2;
            }
        }
    }
}
