// Stand-in for Bentley.MstnPlatformNET (MicroStation CONNECT .NET API): the session (the open design file,
// the active model, key-ins), the selection set, the AddIn base class and the local print manager (which
// writes a one-page PDF of a sheet model), plus the COM application reached through InteropServices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.MstnPlatformNET
{
    public class Session
    {
        // Declared before Instance: static fields are set in order, and the constructor hands this on.
        static readonly SelectionClear selectionClear = SelectionSetManager.EmptyAll;
        public static Session Instance { get; } = new Session();

        // The view state the native stand-in (stubs/MicroStationNative) keeps, as MicroStation does.
        const string Native = "Evvirel.Bentley.Native.dll";
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        delegate void SelectionClear();
        [System.Runtime.InteropServices.DllImport(Native, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void EvvirelStandin_SetSelectionClear(SelectionClear callback);
        [System.Runtime.InteropServices.DllImport("stdmdlbltin.dll", EntryPoint = "EvvirelStandin_SetSelectionClear", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void MdlSetSelectionClear(SelectionClear callback); // the MDL built-ins are a library of their own
        [System.Runtime.InteropServices.DllImport(Native, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void EvvirelStandin_SetActiveView(int view);
        [System.Runtime.InteropServices.DllImport(Native, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int EvvirelStandin_IsIsolated();
        [System.Runtime.InteropServices.DllImport(Native, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern long EvvirelStandin_ClipElement();
        [System.Runtime.InteropServices.DllImport(Native, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void EvvirelStandin_GetCamera([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] double[] camera);
        Session()
        {
            try { EvvirelStandin_SetSelectionClear(selectionClear); MdlSetSelectionClear(selectionClear); }
            catch (DllNotFoundException) { } // off Linux/Mono builds the native stand-in is absent
        }
        int activeView;
        /// <summary>The active view's number (0-7), which mdl calls and GetActiveViewNumber see.</summary>
        public int ActiveViewNumber
        {
            get => activeView;
            set { activeView = value; try { EvvirelStandin_SetActiveView(value); } catch (DllNotFoundException) { } }
        }
        /// <summary>Whether the selection is shown isolated (IsolateSelectElements).</summary>
        public bool IsIsolated => EvvirelStandin_IsIsolated() != 0;
        /// <summary>The element clipping the active view (ApplyClipElement), 0 when none.</summary>
        public long ClipElementId => EvvirelStandin_ClipElement();
        /// <summary>The active view's camera: eye, target, up and lens angle.</summary>
        public double[] GetCamera() { var c = new double[10]; EvvirelStandin_GetCamera(c); return c; }
        /// <summary>The open design files; the host opens them (OpenDesignFile makes one active).</summary>
        public static readonly Dictionary<string, DgnFile> Files = new Dictionary<string, DgnFile>(StringComparer.OrdinalIgnoreCase);
        DgnFile activeFile;
        DgnModel activeModel;
        /// <summary>Key-ins sent to the host, in order.</summary>
        public readonly List<string> Keyins = new List<string>();
        public delegate void ModelRefActivatedDelegate(DgnModelRef newModelRef, DgnModelRef oldModelRef);
        public event ModelRefActivatedDelegate OnModelRefActivated;
        public DgnModel GetActiveDgnModel() => activeModel;
        public DgnModelRef GetActiveDgnModelRef() => activeModel;
        public DgnFile GetActiveDgnFile() => activeFile;
        public void Keyin(string keyin) => Keyins.Add(keyin);
        /// <summary>Makes the file active with its first non-sheet model (or the named model).</summary>
        public void Open(DgnFile file, string modelName = null)
        {
            Files[file.GetFileName()] = file;
            activeFile = file;
            var models = file.GetModelIndexCollection().ToList();
            var mi = modelName != null ? models.FirstOrDefault(m => m.Name == modelName) : (models.FirstOrDefault(m => m.ModelType != DgnModelType.Sheet) ?? models.FirstOrDefault());
            Activate(mi == null ? null : file.LoadRootModelById(mi.Id));
        }
        public void Activate(DgnModel model)
        {
            var old = activeModel;
            activeModel = model;
            if (model != null) activeFile = model.GetDgnFile();
            OnModelRefActivated?.Invoke(model, old);
        }
        public StatusInt NewDesignFile(string fileName)
        {
            if (!Files.TryGetValue(fileName, out var f)) return StatusInt.Error;
            Open(f);
            return StatusInt.Success;
        }
    }

    public static class SelectionSetManager
    {
        static readonly List<Element> selected = new List<Element>();
        public static uint NumSelected() => (uint)selected.Count;
        public static StatusInt AddElement(Element e, DgnModelRef modelRef) { if (!selected.Contains(e)) selected.Add(e); return StatusInt.Success; }
        public static StatusInt RemoveElement(Element e, DgnModelRef modelRef) => selected.Remove(e) ? StatusInt.Success : StatusInt.Error;
        public static void EmptyAll() => selected.Clear();
        public static bool IsSelected(Element e) => selected.Contains(e);
        public static StatusInt GetElement(uint index, ref Element element, ref DgnModelRef modelRef)
        {
            if (index >= selected.Count) return StatusInt.Error;
            element = selected[(int)index];
            modelRef = element.DgnModelRef;
            return StatusInt.Success;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public string MdlTaskID { get; set; }
        public string KeyinTree { get; set; }
    }

    /// <summary>Base class of an add-in: MicroStation constructs it with its MDL descriptor, then calls Run.</summary>
    public abstract class AddIn
    {
        public IntPtr MdlDescriptor { get; }
        protected AddIn(IntPtr mdlDesc) { MdlDescriptor = mdlDesc; }
        protected abstract int Run(string[] commandLine);
        /// <summary>What MicroStation does when it loads the add-in ("mdl load"): calls Run.</summary>
        public int Load(string[] commandLine) => Run(commandLine);
        public static AddIn Loaded { get; internal set; }
        public event EventHandler UnloadedEvent;
        public void Unload() => UnloadedEvent?.Invoke(this, EventArgs.Empty);
    }
}

namespace Bentley.MstnPlatformNET.InteropServices
{
    public static class Utilities
    {
        /// <summary>The COM application object of the running MicroStation.</summary>
        public static Bentley.Interop.MicroStationDGN.Application ComApp { get; set; } = new Bentley.Interop.MicroStationDGN.Application();
    }
}

namespace Bentley.MstnPlatformNET.Print
{
    public enum Units { Inches = 1, Millimeters = 2, Centimeters = 3, Meters = 4 }

    public class FileSpec
    {
        public string Path { get; }
        public FileSpec(string path) { Path = path; }
        public FileSpec(string path, bool isOutput) { Path = path; }
    }

    public interface IPrinterForm
    {
        string Name { get; }
        DPoint2d GetTotalSize(Units units);
        void SetTotalSize(DPoint2d size, Units units);
        void SetPrintableSize(DPoint2d size, Units units);
    }

    public interface IPrinter
    {
        IList<IPrinterForm> Forms { get; }
        void InitializeFromPltcfgFile(FileSpec pltcfg);
        IPrinterForm FindFormByName(string name);
        void Release();
    }

    public interface IPrintDefinition { string Name { get; } }
    public interface ICadPrintDefinition : IPrintDefinition
    {
        string ViewGroupName { get; set; }
        IPrinterForm PrinterForm { get; set; }
        void Maximize();
    }
    public interface IPrintItem { }
    public interface IFolder : IPrintItem { string Name { get; } IList<object> Items { get; } }

    public class PublishingParams
    {
        public bool UseSeparateJobs { get; set; }
        public FileSpec OutputFspec { get; set; }
    }

    public interface IPrintSet
    {
        bool UseWorkerMicroStation { get; set; }
        IList<object> Items { get; }
        void InitializeFromPrinter(IPrinter printer);
        IFolder CreateFolder(string name);
        IPrintDefinition[] CreatePrintDefinitions(FileSpec document, object options);
        void Publish(PublishingParams parms);
        void Close();
    }

    public interface IPrintManager
    {
        IPrinter CreatePrinter();
        IPrintSet CreatePrintSet();
    }

    public static class PrintManagerProxy
    {
        public static IPrintManager GetLocalPrintManager() => new PrintManager();
    }

    class PrinterForm : IPrinterForm
    {
        DPoint2d size;
        public PrinterForm(string name, double w, double h) { Name = name; size = new DPoint2d(w, h); }
        public string Name { get; }
        public DPoint2d GetTotalSize(Units units) => units == Units.Inches ? size : new DPoint2d(size.X * 25.4, size.Y * 25.4);
        public void SetTotalSize(DPoint2d s, Units units) => size = units == Units.Inches ? s : new DPoint2d(s.X / 25.4, s.Y / 25.4);
        public void SetPrintableSize(DPoint2d s, Units units) { }
    }

    class Printer : IPrinter
    {
        public IList<IPrinterForm> Forms { get; } = new List<IPrinterForm>
        {
            new PrinterForm("ANSI A", 8.5, 11), new PrinterForm("ANSI B", 11, 17), new PrinterForm("ISO A4", 8.27, 11.69), new PrinterForm("ISO A3", 11.69, 16.54)
        };
        public string Pltcfg;
        public void InitializeFromPltcfgFile(FileSpec pltcfg) => Pltcfg = pltcfg.Path;
        public IPrinterForm FindFormByName(string name) => Forms.FirstOrDefault(f => f.Name == name);
        public void Release() { }
    }

    class PrintDefinition : ICadPrintDefinition
    {
        public string Name { get; set; }
        public string ViewGroupName { get; set; }
        public IPrinterForm PrinterForm { get; set; }
        public void Maximize() { }
    }

    class Folder : IFolder
    {
        public Folder(string name) { Name = name; }
        public string Name { get; }
        public IList<object> Items { get; } = new List<object>();
    }

    class PrintSet : IPrintSet
    {
        public bool UseWorkerMicroStation { get; set; }
        public IList<object> Items { get; } = new List<object>();
        IPrinter printer;
        public void InitializeFromPrinter(IPrinter p) => printer = p;
        public IFolder CreateFolder(string name) => new Folder(name);
        public IPrintDefinition[] CreatePrintDefinitions(FileSpec document, object options)
            => new IPrintDefinition[] { new PrintDefinition { Name = System.IO.Path.GetFileNameWithoutExtension(document.Path) } };
        /// <summary>Writes every print definition as one PDF page of its form's size to the output file.</summary>
        public void Publish(PublishingParams parms)
        {
            var defs = Items.OfType<IFolder>().SelectMany(f => f.Items).OfType<ICadPrintDefinition>().Concat(Items.OfType<ICadPrintDefinition>()).ToList();
            if (defs.Count == 0 || parms.OutputFspec == null) return;
            var size = (defs[0].PrinterForm ?? printer?.Forms.FirstOrDefault())?.GetTotalSize(Units.Inches) ?? new DPoint2d(8.5, 11);
            WritePdf(parms.OutputFspec.Path, size.X * 72, size.Y * 72, defs.Select(d => d.ViewGroupName ?? d.Name).ToList());
        }
        public void Close() { }

        /// <summary>A page per title at the form's size in points (the Revit stand-in's sheet files).</summary>
        static void WritePdf(string path, double w, double h, List<string> titles)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            StandIn.SheetFiles.Write(path, titles.Select(t => (t ?? "", w * 25.4 / 72, h * 25.4 / 72)).ToList());
        }
    }

    class PrintManager : IPrintManager
    {
        public IPrinter CreatePrinter() => new Printer();
        public IPrintSet CreatePrintSet() => new PrintSet();
    }
}

namespace Bentley.MicroStation
{
    /// <summary>The V8i namespace name of the add-in classes; nothing in it is called.</summary>
    internal static class MicroStationNamespace { }
}

namespace Bentley.MicroStation.InteropServices
{
    internal static class InteropServicesNamespace { }
}
