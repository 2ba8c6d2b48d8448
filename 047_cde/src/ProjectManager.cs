/*
 * Tracks the loaded project's linked models, remembers the most recently opened project across
 * sessions, and passes project and project-list events from the revision-control and project
 * libraries on to its own subscribers. Start wires every subscription. A project change or a
 * scene-open change calls Reset and then ReloadLinks, which rebuilds the linked models from
 * SceneProps and raises OnChanged. The recent project is kept in PlayerPrefs as one delimited
 * string, written on each project change and parsed back once in Start.
 * RequestProjectListOverTimeAsync refreshes the project list on a two-minute loop until its token
 * is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using vim;
using vim.AppOp;
using ralveto;
using static ralveto.Project.Props5;
using UnityEngine;
using Web = amazon.lib.Web;

public sealed class ProjectManager : MonoBehaviour
{
	/// <summary>
	/// Separates the saved fields of the recent-project string; SaveDelimeters is the array form
	/// that string.Split takes.
	/// </summary>
	const char SaveDelimeter = 'Њ';
	public static readonly char[] SaveDelimeters = {SaveDelimeter};

	/// <summary>
	/// Mirrors RevisionControl.IsLoadingProjectsList; Update copies it every frame, so it trails
	/// the library by at most one frame.
	/// </summary>
	public readonly IEventedProperty<bool> IsProjectRequestActive
		= new EventedProperty<bool>(false);
		
    /// <summary>
    /// _orderedLinkedModels is only set by the LinkedModels setter, from this list, or cleared with
    /// it in Reset, so the two stay in step.
    /// </summary>
    IList<EntityIdNamed> _linkedModels;
    List<EntityIdNamed> _orderedLinkedModels;

    public event Action OnChanged;

    void FireOnChanged()
    {
        OnChanged?.Invoke();
    }

    public IList<EntityIdNamed> LinkedModels
    {
        get => _linkedModels;
        set
        {
            // This is a reference comparison, so assigning the same list instance again does not
            // re-sort it.
            if (_linkedModels == value)
                return;
            _linkedModels = value;
            _orderedLinkedModels = FormOrderedScenesList(_linkedModels);
        }
    }
    public IReadOnlyList<EntityIdNamed> OrderedLinkedModels => _orderedLinkedModels;

    /// <summary>
    /// Drops both lists so that nothing from the previous scene or project remains if ReloadLinks
    /// then returns early because SceneProps has no instance.
    /// </summary>
    void Reset()
    {
        _linkedModels = null;
        _orderedLinkedModels = null;
    }

    /// <summary>
    /// When SceneProps exists, builds a fresh list of named entities, one for each link it reports,
    /// and assigns it through LinkedModels. It then reloads the visual tab data and raises
    /// OnChanged. With no links the list stays null rather than empty.
    /// </summary>
    void ReloadLinks()
    {
        if (SceneProps.Instance == null)
            return;

        List<ralveto.Project.Props5.EntityID> links = SceneProps.Instance.GetAllLinks(null);
        IList<EntityIdNamed> container = null;
        links?.ForEach(x => CreateAndAdd(ref container, x));

        LinkedModels = container;

        project.settings.VisualTabModelImpl.Instance
            .ReloadProjectData();
        FireOnChanged();
    }
    
    const string RecentProjectDescriptorKey = "ProjectManager.RecentProjectDescriptor";
    /// <summary>
    /// Null when nothing was saved or the saved string did not parse.
    /// </summary>
    ProjectOpener.ProjectDescriptor? _recentProjectDescriptor;
    /// <summary>
    /// Returns null title and reference and revision -1 when no recent project is known.
    /// </summary>
    public (string title, ralveto.ProjectReference reference, int revision) GetRecentOpenedProject() =>
        (_recentProjectDescriptor?.title, _recentProjectDescriptor?.reference, _recentProjectDescriptor?.revision ?? -1);

    /// <summary>
    /// Reverses SerializeRecentProject. The saved string ends with a delimiter, so "T|b|p|3|"
    /// splits into five parts and only the first four are read. Fewer than four parts, including
    /// the empty string stored for a project with no bucket or path, give null.
    /// </summary>
    static ProjectOpener.ProjectDescriptor? ParseRecentProject(string str)
    {
        string[] values = str.Split(SaveDelimeters);
        if (values.Length < 4)
            return null;
        string title = values[0];
        string bucketName = values[1];
        string filePath = values[2];
        int revision = -1;
        // A revision field that is not a number yields 0, since TryParse overwrites revision on
        // failure.
        int.TryParse(values[3], out revision);
        
        //BNCCOREWIN-5125: Native plugin can hide some paths, simple check for old format paths
        if(!string.IsNullOrEmpty(filePath))
        {
            try
            {
                // A local path is kept only if WorkingFolder/<name without extension>/<db file
                // name> exists. The path is then re-rooted in WorkingFolder, so
                // "/old/dir/abc.proj" becomes WorkingFolder/abc.proj. Any exception from these
                // path calls drops the entry.
                if (!File.Exists(Path.Combine(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder,
                        Path.GetFileNameWithoutExtension(filePath)),
                    ralveto.FolderStorage.GetDbFileName())))
                    return null;

                filePath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, Path.GetFileName(filePath));
            }
            catch
            {
                return null;
            }
        }

        // A project needs a bucket name or a local path to be reopened; with neither there is
        // nothing to reference.
        if (string.IsNullOrEmpty(bucketName) && string.IsNullOrEmpty(filePath))
            return null;
        
        var reference = new ralveto.ProjectReference(bucketName, filePath, null);
        return new ProjectOpener.ProjectDescriptor
        {
            reference = reference, 
            title = title, 
            revision = revision, 
        };
    }
    /// <summary>
    /// Writes title, bucket name, file path and revision, each followed by the delimiter. A null
    /// descriptor, or one with neither bucket nor path, gives the empty string, which
    /// ParseRecentProject turns back into null.
    /// </summary>
    static string SerializeRecentProject(ProjectOpener.ProjectDescriptor? descriptor)
    {
        if (descriptor == null)
            return string.Empty;

        //backCompatibility: couldn't change string to version 6.0 string.format
        string title = descriptor?.title;
        string bucketName = descriptor?.reference?.BucketName ?? string.Empty;
        string filePath = descriptor?.reference?.FilePath ?? string.Empty;
        int revision = descriptor?.revision ?? -1;

        if (string.IsNullOrEmpty(bucketName) && string.IsNullOrEmpty(filePath))
            return string.Empty;

        return $"{title}{SaveDelimeter}{bucketName}{SaveDelimeter}{filePath}{SaveDelimeter}{revision}{SaveDelimeter}";
    }

    /// <summary>
    /// A null descriptor removes the key; a non-null one is always written, even when it serializes
    /// to the empty string. Save flushes PlayerPrefs to storage at once.
    /// </summary>
    static void SaveRecentProjectInUserDefaults(ProjectOpener.ProjectDescriptor? descriptor)
    {
        if (descriptor != null)
        {
            string str = SerializeRecentProject(descriptor);
            PlayerPrefs.SetString(RecentProjectDescriptorKey, str);
        }
        else
            PlayerPrefs.DeleteKey(RecentProjectDescriptorKey);

        PlayerPrefs.Save();
    }

    public static ProjectManager Initialize()
    {
        return Instance;
    }
    public static ProjectManager Instance
    {
        get { return Singleton<ProjectManager>.Instance; }
    }
    
    /// <summary>
    /// Connects library events to this component's events and reload logic, then restores the
    /// recent project from PlayerPrefs.
    /// </summary>
    void Start()
    {
        Web.OnNotifierRoomEstablished += LoadedProject.CheckProjectInfoAsync;
        // Both establishing the notifier room and a user login start a fresh project info check.
        amazon.lib.RevisionControl.OnCurrentUserLogin += () => { LoadedProject.CheckProjectInfoAsync(); };

        Project.OnEditorSettingsChanged += () =>
        {
            SceneBuilder.Instance?.ApplyWatermark(LoadedProject.Instance);
            Prj4_ChangedEditorSettings?.Invoke();
        };

        Project.OnViewerSceneChanged += () => { Prj4_ChangedViewerScene?.Invoke(); };
        Project.OnHomeViewPointChanged += (view) =>
        {
            // A null home viewpoint is not forwarded.
            if (view != null)
                Prj4_ChangedHomeViewPoint?.Invoke(view);
        };

        Project.OnDocumentListAdded += (list) => { Prj4_AddedDocuments?.Invoke(list); };
        Project.OnDocumentListRemoved += (list) => { Prj4_RemovedDocuments?.Invoke(list); };
        Project.OnDocumentListChanged += (list) => { Prj4_ChangedDocuments?.Invoke(list); };
        Project.OnDocumentListClosed += (list) => { Prj4_ClosedDocuments?.Invoke(list); };

        LoadedProject.OnProjectWasChanged += (from, to) =>
        {
            // Only a switch to a non-null project records ProjectOpener's last descriptor; closing
            // the project clears the field and deletes the saved key.
            _recentProjectDescriptor = to != null ? ProjectOpener.lastDescriptor : (ProjectOpener.ProjectDescriptor?)null;
            SaveRecentProjectInUserDefaults(_recentProjectDescriptor);
            
            // Reset comes first so that ReloadLinks starts from empty lists.
            Reset();
            ReloadLinks();
        };

        SceneLoader.Instance.SceneOpenChanged += () => {
            Reset();
            ReloadLinks();
           
        };

        string str = PlayerPrefs.GetString(RecentProjectDescriptorKey, string.Empty);
        _recentProjectDescriptor = ParseRecentProject(str);
    }

    void Update()
    {
        IsProjectRequestActive.Value = amazon.lib.RevisionControl.IsLoadingProjectsList;
    }
	
	internal void DownloadedEditorSettings()
    {
        Prj4_LoadedEditorSettings?.Invoke();
    }

    public IReadOnlyList<amazon.lib.RevisionControl.ProjectItem> ProjectList => amazon.lib.RevisionControl.ProjectList;
    
    public Task RequestProjectListAsync()
    {
        return amazon.lib.RevisionControl.LoadProjectsListAsync();
    }
    /// <summary>
    /// Fire-and-forget form: failures go to HandleExceptions instead of the caller.
    /// </summary>
    public void RequestProjectList()
    {
        RequestProjectListAsync().HandleExceptions();
    }
    /// <summary>
    /// Add and remove go straight to the library's static event, so a handler must be removed with
    /// the same delegate instance it was added with.
    /// </summary>
    public event Action<List<amazon.lib.RevisionControl.ProjectItem>> AddedProjects
    {
        add { amazon.lib.RevisionControl.OnProjectsListAdded += value; }
        remove { amazon.lib.RevisionControl.OnProjectsListAdded -= value; }
    }
    
    public event Action<List<amazon.lib.RevisionControl.ProjectItem>> RemovedProjects
    {
        add { amazon.lib.RevisionControl.OnProjectsListDeleted += value; }
        remove { amazon.lib.RevisionControl.OnProjectsListDeleted -= value; }
    }
    
    public event Action<List<amazon.lib.RevisionControl.ProjectItem>> ChangedProjects
    {
        add { amazon.lib.RevisionControl.OnProjectsListChanged += value; }
        remove { amazon.lib.RevisionControl.OnProjectsListChanged -= value; }
    }
    
    public event Action Prj4_LoadedEditorSettings;
    public event Action Prj4_ChangedEditorSettings;
    public event Action Prj4_ChangedViewerScene;
    public event Action<ralveto.Project.ViewPoint> Prj4_ChangedHomeViewPoint;
    public event Action<List<ralveto.Project.IDocument>> Prj4_AddedDocuments;
    public event Action<List<ralveto.Project.IDocument>> Prj4_RemovedDocuments;
    public event Action<List<ralveto.Project.DocumentChange>> Prj4_ChangedDocuments;
    public event Action<List<ralveto.Project.IDocument>> Prj4_ClosedDocuments;

    /// <summary>
    /// Runs RebuildOverTimeAsync as an Exec.App operation and logs its result once the operation
    /// ends.
    /// </summary>
    public async Task RequestProjectListOverTimeAsync(CancellationToken token)
    {
        LogAfterAppStarts.Log("<color=#FF7921>Project list over time building started</color>");
        Result res = await Exec.App(token, "Rebuild over time", 
            async (context) => await RebuildOverTimeAsync(context.CancellationToken), 
            amazon.lib.RevisionControl.ProcessAsyncException);
        
        Debug.Log($"<color=#FF7921>Rebuild ended: {res}</color>");
    }

    /// <summary>
    /// Two minutes, in milliseconds.
    /// </summary>
    const int REBUILD_INTERVAL = 120_000;

    async Task<Result> RebuildOverTimeAsync(CancellationToken token)
    {
        for (;!token.IsCancellationRequested;)
        {
            // Each round resumes on the UI synchronization context before it reads the activity
            // monitor and starts a request.
            await AsyncUtil.SynchronizationContextUI;
            // Skips the request while the application is inactive, but still waits the full
            // interval.
            if (aux.SingletonShared<IUserActivityMonitor>.Instance.IsApplicationActive)
                this.RequestProjectList();
            try
            {
                // Cancellation during the wait ends the loop at once instead of after the next
                // round.
                await Task.Delay(REBUILD_INTERVAL, token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
        if (token.IsCancellationRequested)
            return Result.UserCancel;
        return Result.Ok;
    }

    /// <summary>
    /// Creates the list on first use, with capacity 20, so a link set with no entries leaves
    /// container null.
    /// </summary>
    static EntityIdNamed CreateAndAdd(ref IList<EntityIdNamed> container, EntityID entityId)
    {
        if (container == null)
            container = new List<EntityIdNamed>(20);
       var item = SceneProps.Instance.GetEntityIdNamed(entityId);
        container.Add(item);
        return item;
    }

    /// <summary>
    /// Sorts by Name with NaturalOrderComparer into a new list; null input gives null.
    /// </summary>
    static List<EntityIdNamed> FormOrderedScenesList(ICollection<EntityIdNamed> models)
    {
        var sorted = models?.OrderBy(model => model.Name, aux.NaturalOrderComparer.Instance);
        if (sorted == null)
            return null;
        var ret = new List<EntityIdNamed>();
        ret.AddRange(sorted);
        return ret;
    }
}
