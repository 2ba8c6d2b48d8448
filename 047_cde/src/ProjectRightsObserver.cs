/*
 * An evented boolean for whether the loaded project allows one given operation. It stays false
 * until Awake, then is recomputed whenever the loaded project or its permissions change.
 */
using static vim.Marker;
using aux;

public class ProjectRightsObserver : EventedPropertyGet<bool>
{
    private OP operation;

    public ProjectRightsObserver(OP operation) : base(false)
    {
        this.operation = operation;
    }
    public void Awake()
    {
        aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged += _ => Refresh();
        aux.Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
        Refresh();
    }

    private void Refresh()
    {
        Value = LoadedProject.IsProjectOperationEnabled(operation);
    }
}
