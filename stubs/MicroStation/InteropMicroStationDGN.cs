// Stand-in for the MicroStation COM interop (Bentley.Interop.MicroStationDGN): the Application object,
// design files, models, levels, model references with their attachments, COM elements and the selection;
// a view over the same in-memory design files the Session holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using DgnElement = Bentley.DgnPlatformNET.Elements.Element;

namespace Bentley.Interop.MicroStationDGN
{
    public enum MsdV7Action { msdV7ActionAskUser = 0, msdV7ActionUpgradeToV8 = 1, msdV7ActionReadOnly = 2, msdV7ActionWorkmode = 3 }
    public enum MsdDrawingMode { msdDrawingModeNormal = 0, msdDrawingModeErase = 1, msdDrawingModeHilite = 2, msdDrawingModeTemporary = 3 }

    public struct Point3d { public double X, Y, Z; }
    public class View { public int Index { get; set; } }

    public interface ILocateCommandEvents
    {
        void Accept(Element Element, ref Point3d Point, View View);
        void Cleanup();
        void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode);
        void LocateFailed();
        void LocateFilter(Element Element, ref Point3d Point, ref bool Accepted);
        void LocateReset();
        void Start();
    }

    /// <summary>A COM element: a wrapper of a DgnPlatform element.</summary>
    public class Element
    {
        internal readonly DgnElement Native;
        internal Element(DgnElement e) { Native = e; }
        public long ID => (long)Native.ElementId;
        public bool IsGraphical => Native.IsGraphics;
        public Level Level => null;
    }

    public class ElementEnumerator : IEnumerator
    {
        readonly List<Element> items; int pos = -1;
        internal ElementEnumerator(IEnumerable<Element> e) { items = e.ToList(); }
        public bool MoveNext() => ++pos < items.Count;
        public void Reset() => pos = -1;
        public Element Current => items[pos];
        object IEnumerator.Current => Current;
    }

    public class Level
    {
        readonly LevelHandle handle;
        internal Level(LevelHandle h) { handle = h; }
        public string Name => handle.Name;
        public int ID => (int)handle.LevelId;
        public bool IsDisplayed { get; set; } = true;
    }

    public class Levels : IEnumerable<Level>
    {
        readonly DgnFile file;
        static readonly Dictionary<LevelHandle, Level> wrappers = new Dictionary<LevelHandle, Level>();
        internal Levels(DgnFile f) { file = f; }
        static Level Wrap(LevelHandle h) { if (h == null) return null; if (!wrappers.TryGetValue(h, out var l)) wrappers[h] = l = new Level(h); return l; }
        public Level Find(string name) => Wrap(file.Levels.GetLevelByName(name));
        internal Level Add(string name) => Wrap(file.Levels.CreateLevel(name));
        public void Rewrite() { }
        public IEnumerator<Level> GetEnumerator() => file.Levels.GetHandles().Select(Wrap).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ModelReference
    {
        internal readonly DgnModelRef Ref;
        internal ModelReference(DgnModelRef r) { Ref = r; }
        public string Name => Ref.GetDgnModel()?.ModelName;
        /// <summary>The element with that id in this model, else throws as COM does.</summary>
        public Element GetElementByID64(long id)
        {
            var e = Ref.GetDgnModel()?.FindElementById((ElementId)id);
            if (e == null || e.IsDeleted) throw new System.Runtime.InteropServices.COMException("Element not found", unchecked((int)0x80040000));
            return new Element(e);
        }
        public IEnumerable<Attachment> Attachments => Ref.GetDgnAttachments().Select(a => new Attachment(a)).ToList();
        public ElementEnumerator GetSelectedElements()
            => new ElementEnumerator(Enumerable.Range(0, (int)SelectionSetManager.NumSelected()).Select(i => { DgnElement e = null; DgnModelRef m = null; SelectionSetManager.GetElement((uint)i, ref e, ref m); return new Element(e); }));
        public void SelectElement(Element e, bool displayAsSelected) => SelectionSetManager.AddElement(e.Native, Ref);
        public void UnselectAllElements() => SelectionSetManager.EmptyAll();
        public void Activate() { if (Ref.GetDgnModel() != null) Session.Instance.Activate(Ref.GetDgnModel()); }
    }

    public class Attachment : ModelReference
    {
        internal Attachment(DgnAttachment a) : base(a) { }
        public string AttachName => ((DgnAttachment)Ref).AttachFileName;
        public string LogicalName => ((DgnAttachment)Ref).LogicalName;
        public bool ElementsLocatable { get; set; }
    }

    public class Models : IEnumerable<ModelReference>
    {
        readonly DgnFile file;
        internal Models(DgnFile f) { file = f; }
        public ModelReference this[string name]
        {
            get
            {
                var mi = file.GetModelIndexCollection().FirstOrDefault(m => m.Name == name);
                if (mi == null) throw new System.Runtime.InteropServices.COMException("Model not found: " + name);
                return new ModelReference(file.LoadRootModelById(mi.Id));
            }
        }
        public IEnumerator<ModelReference> GetEnumerator() => file.GetModelIndexCollection().Select(m => new ModelReference(file.LoadRootModelById(m.Id))).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DesignFile
    {
        internal readonly DgnFile File;
        internal DesignFile(DgnFile f) { File = f; }
        public string FullName => File.GetFileName();
        public string Name => System.IO.Path.GetFileName(File.GetFileName());
        public Levels Levels => new Levels(File);
        public Level AddNewLevel(string name) => new Levels(File).Add(name);
        public Models Models => new Models(File);
        public ModelReference DefaultModelReference => new ModelReference(Session.Instance.GetActiveDgnFile() == File ? (DgnModelRef)Session.Instance.GetActiveDgnModel() : File.LoadRootModelById(0));
        public void Close() { }
    }

    public class Application
    {
        public string Name { get; set; } = "MicroStation";
        public string Version { get; set; } = "Version 10.17.02.61";
        public string FullName { get; set; } = @"C:\Program Files\Bentley\MicroStation\MicroStation.exe";
        public DesignFile ActiveDesignFile => Session.Instance.GetActiveDgnFile() == null ? null : new DesignFile(Session.Instance.GetActiveDgnFile());
        public ModelReference ActiveModelReference => Session.Instance.GetActiveDgnModel() == null ? null : new ModelReference(Session.Instance.GetActiveDgnModel());
        /// <summary>Opens a design file the session knows and makes it active.</summary>
        public DesignFile OpenDesignFile(string fileName, bool readOnly = false, MsdV7Action v7Action = MsdV7Action.msdV7ActionAskUser)
        {
            if (Session.Instance.NewDesignFile(fileName) != StatusInt.Success) throw new System.Runtime.InteropServices.COMException("Cannot open " + fileName);
            return ActiveDesignFile;
        }
    }
}
