/*
 * Publishes true when a loaded project uses local storage and IsIOs is set. It recomputes only
 * when the loaded project changes.
 */
using aux;
using JetBrains.Annotations;
using ralveto;
using vim;

public class IsIOSSharedLocationProp : EventedProperty<bool>
{
    public void Awake()
    {
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += obj =>
        {
            Refresh();
        };
    }
    
    private void Refresh()
    {
        Value = LoadedProject.Instance != null && LoadedProject.Instance.IsLocalStorage && RuntimePropertiesShared.IsIOs.Value;
    }
}
