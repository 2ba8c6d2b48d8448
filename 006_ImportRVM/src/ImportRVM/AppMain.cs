// Written for the build: the entry point WPF's build generates for an App (the part has no App.xaml): it runs
// ImportRVM.App, whose OnStartup joins the hub and waits for the export request.
namespace ImportRVM
{
    static class AppMain
    {
        [System.STAThread]
        public static void Main()
        {
            var app = new App();
            app.Run();
        }
    }
}
