/*
 * An evented boolean that is true while a SceneBuilder instance exists. After Init it is rechecked
 * whenever a scene loads or closes.
 */
using aux;
public class IsLoaded3dSceneObserver : EventedPropertyGet<bool>
{
    public IsLoaded3dSceneObserver() : base(false) { }

    public void Init() {
        SceneLoader.Instance.SceneLoaded += Refresh;
        SceneLoader.Instance.SceneClosed += Refresh;
        Refresh();
    }

    private void Refresh()
    {
        Value = SceneBuilder.Instance != null;
    }
}
