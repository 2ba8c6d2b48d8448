/*
 * An evented boolean taken from LoadedProject.HasScene. It stays false until Awake, then refreshes
 * when the loaded project changes or a project's viewer scene changes.
 */
using ralveto;
using static vim.Marker;
using aux;

public class IsLoadedProjectHas3dSceneObserver : EventedPropertyGet<bool>
{
    public IsLoadedProjectHas3dSceneObserver() : base(false) { }

    public void Awake()
    {
        aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged += _ => Refresh();
        Project.OnViewerSceneChanged += Refresh;
        Refresh();
    }

    private void Refresh()
    {
        Value = LoadedProject.HasScene();
    }
}
