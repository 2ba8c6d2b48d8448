/// <summary>
/// An evented boolean, false until Awake, then true unless the loaded project has all change
/// operations disabled; it refreshes on project changes.
/// </summary>
public class IsProjectChangeableObserver : EventedProperty<bool>
{
    public IsProjectChangeableObserver() : base(false) { }

    public void Awake()
    {
        aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged += _ => Refresh();
        Refresh();
    }

    private void Refresh()
    {
        Value = !LoadedProject.AllChangeOperationsDisabled();
    }
}
