// Stand-in for the Plant 3D project manager API (Autodesk.ProcessPower.ProjectManager / PlantInstance), the
// members the AutoCAD plug-in calls; signatures follow 014_AutodeskProcessPowerProjectManag. A project is
// read from its Project.xml: project parts with their drawings (relative paths) and drawing references.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects.Synchronization;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    /// <summary>Conflicts found while synchronising with the document server.</summary>
    public class PnPSyncConflicts : List<string> { }
}

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>A file of a project part, by its path relative to the project folder.</summary>
    public class PnPProjectFile
    {
        public PnPProjectFile(Project owner, string name, string relativeFileName) { OwnerProject = owner; Name = name; RelativeFileName = relativeFileName; }
        /// <summary>Row id of the file in the project database.</summary>
        public int Id { get; set; }
        /// <summary>The file's project-database guid.</summary>
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();
        public Project OwnerProject { get; }
        public string Name { get; set; }
        public string RelativeFileName { get; set; }
        public string ResolvedFilePath => Path.Combine(OwnerProject?.ProjectFolderPath ?? "", RelativeFileName ?? "");
        public List<string> References { get; } = new List<string>();
    }

    public class PnPProjectDrawing : PnPProjectFile
    {
        public PnPProjectDrawing(Project owner, string name, string relativeFileName) : base(owner, name, relativeFileName) { }
    }

    public class ProjectDrawingEventArgs : EventArgs
    {
        public ProjectDrawingEventArgs(Project project, PnPProjectDrawing drawing) { Project = project; Drawing = drawing; }
        public Project Project { get; }
        public PnPProjectDrawing Drawing { get; }
    }
    public class DrawingEndAddEventArgs : ProjectDrawingEventArgs
    {
        public DrawingEndAddEventArgs(Project project, PnPProjectDrawing drawing) : base(project, drawing) { }
    }
    public delegate void DrawingEndAddEventHandler(object sender, DrawingEndAddEventArgs args);

    /// <summary>A project part (Piping, PnId, Ortho, ...) with its drawings and data links.</summary>
    public class Project
    {
        private readonly List<PnPProjectDrawing> m_drawings = new List<PnPProjectDrawing>();
        public Project(PlantProject owner, string partName) { Owner = owner; PartName = partName; }
        public PlantProject Owner { get; }
        public string PartName { get; }
        public string ProjectFolderPath => Owner?.ProjectFolderPath ?? "";
        public DataLinksManager DataLinksManager { get; } = new DataLinksManager();
        public List<PnPProjectDrawing> GetPnPDrawingFiles() => new List<PnPProjectDrawing>(m_drawings);
        /// <summary>When the drawing with the given guid was last written (its file's time, as text); null for an unknown or missing drawing.</summary>
        public string GetDwgLastWriteTime(string guid)
        {
            var d = m_drawings.FirstOrDefault(x => x.Guid == guid);
            return d != null && File.Exists(d.ResolvedFilePath) ? File.GetLastWriteTime(d.ResolvedFilePath).ToString() : null;
        }

        /// <summary>Adds a drawing and raises the owner's DrawingEndAdd.</summary>
        public PnPProjectDrawing AddPnPDrawingFile(string relativeFileName)
        {
            var d = new PnPProjectDrawing(this, Path.GetFileNameWithoutExtension(relativeFileName), relativeFileName) { Id = (Owner?.NextFileId()).GetValueOrDefault(m_drawings.Count + 1) };
            m_drawings.Add(d);
            Owner?.RaiseDrawingEndAdd(this, d);
            return d;
        }

        /// <summary>Files the given file references (xrefs), each with its relative path; the flags say
        /// whether the referenced file is in this project part and whether it exists.</summary>
        public virtual List<Tuple<PnPProjectFile, string, bool, bool>> SelectRelatedProjectFiles(PnPProjectFile pfile)
        {
            var result = new List<Tuple<PnPProjectFile, string, bool, bool>>();
            foreach (var rel in pfile.References)
            {
                var inPart = m_drawings.FirstOrDefault(d => string.Equals(d.RelativeFileName, rel, StringComparison.OrdinalIgnoreCase));
                var f = (PnPProjectFile)inPart ?? new PnPProjectFile(this, Path.GetFileNameWithoutExtension(rel), rel);
                result.Add(Tuple.Create(f, rel, inPart != null, File.Exists(f.ResolvedFilePath)));
            }
            return result;
        }
        public virtual List<Tuple<PnPProjectFile, string, bool, bool>> SelectRelatedProjectFiles(PnPProjectFile pfile, object filter) => SelectRelatedProjectFiles(pfile);
    }

    public class ProjectPartCollection : List<Project> { }

    public class DocVersion { }
    public delegate void SyncHandler(object type, object args);

    /// <summary>Document server of a project; a local project has all files on disk.</summary>
    public class DocumentServer
    {
        internal DocumentServer(PlantProject project) { m_project = project; }
        private readonly PlantProject m_project;
        /// <summary>Downloads a file's version; for a local project there is nothing to fetch, a missing file is a conflict.</summary>
        public void DownloadDocVersion(PnPProjectFile item, DocVersion ver, SyncHandler syncHandler, out PnPSyncConflicts conflicts, bool bSync, bool bResetTimeStamp)
        {
            conflicts = new PnPSyncConflicts();
            if (!File.Exists(item.ResolvedFilePath)) conflicts.Add(item.RelativeFileName);
        }
    }

    /// <summary>A Plant 3D project: Project.xml in the project folder and its parts.</summary>
    public class PlantProject
    {
        public PlantProject(string fileName, string name)
        {
            FileName = fileName; Name = name;
            DocumentService = new DocumentServer(this);
        }
        public string Name { get; }
        public string FileName { get; }
        public string ProjectFolderPath => Path.GetDirectoryName(FileName) ?? "";
        public ProjectPartCollection ProjectParts { get; } = new ProjectPartCollection();
        public DocumentServer DocumentService { get; }
        public bool IsCloud { get; set; }
        public bool IsCloudProject() => IsCloud;
        public bool IsClosed { get; private set; }
        public void Close() { IsClosed = true; }

        /// <summary>The project last opened (its Project.xml path).</summary>
        public static string DefaultProject { get; set; } = "";

        /// <summary>
        /// Reads Project.xml: &lt;Project Name=".."&gt;&lt;Part Name="Piping"&gt;&lt;Drawing Path="rel.dwg"&gt;&lt;Ref Path=".."/&gt;...
        /// Returns null when the file does not exist.
        /// </summary>
        public static PlantProject LoadProject(string strFileName, bool bFullLoad, string username, string password)
        {
            if (string.IsNullOrEmpty(strFileName) || !File.Exists(strFileName)) return null;
            var root = XDocument.Load(strFileName).Root;
            var prj = new PlantProject(Path.GetFullPath(strFileName), (string)root.Attribute("Name") ?? Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(strFileName))));
            foreach (var part in root.Elements("Part"))
            {
                var p = new Project(prj, (string)part.Attribute("Name") ?? "");
                prj.ProjectParts.Add(p);
                foreach (var dwg in part.Elements("Drawing"))
                {
                    var d = p.AddPnPDrawingFile((string)dwg.Attribute("Path"));
                    foreach (var r in dwg.Elements("Ref")) d.References.Add((string)r.Attribute("Path"));
                }
            }
            DefaultProject = prj.FileName;
            return prj;
        }

        private int m_lastFileId;
        internal int NextFileId() => ++m_lastFileId;
        internal void RaiseDrawingEndAdd(Project part, PnPProjectDrawing d) => DrawingEndAdd?.Invoke(this, new DrawingEndAddEventArgs(part, d));
        public event DrawingEndAddEventHandler DrawingEndAdd;
    }
}

namespace Autodesk.ProcessPower.PlantInstance
{
    using Autodesk.ProcessPower.ProjectManager;

    /// <summary>Holder of the current Plant 3D project.</summary>
    public class PlantApplication
    {
        private PlantApplication() { }
        private static PlantProject s_currentProject;
        public static PlantProject CurrentProject => s_currentProject;

        /// <summary>Makes the project current (closing the previous one when asked) and fires the opened event.</summary>
        public static void SetCurrentProject(PlantProject value, bool bCloseCurrent)
        {
            if (bCloseCurrent && s_currentProject != null && !ReferenceEquals(s_currentProject, value))
                s_currentProject.Close();
            s_currentProject = value;
            if (s_currentProject != null) CurrentProjectOpenedEvent?.Invoke();
        }

        public delegate void CurrentProjectOpenedEventHandler();
        public static event CurrentProjectOpenedEventHandler CurrentProjectOpenedEvent;
    }
}
