/*
 * An evented boolean that is true when a project is loaded and is not local. After Awake it
 * refreshes on each loaded-project change.
 */
using aux;
public class IsLoadedCloudProjectObserver : EventedPropertyGet<bool>
{
    public IsLoadedCloudProjectObserver() : base(false) { }

    public void Awake()
    {
        aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged += _ => Refresh();
        Refresh();
    }

    private void Refresh()
    {
        Value = LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal;
    }
}
