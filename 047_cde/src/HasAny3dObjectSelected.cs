/*
 * Boolean property that is true while the scene tree model has at least one selected object. After
 * Awake it recomputes on scene load, scene close and visual-state changes, and with no
 * SceneBuilder or tree model it is false.
 */
using aux;

public class HasAny3dObjectSelected : EventedPropertyGet<bool>
{
    public HasAny3dObjectSelected() : base(false)
    {
    }

    public void Awake()
    {
        SceneLoader.Instance.SceneLoaded += Refresh;
        SceneLoader.Instance.SceneClosed += Refresh;
        SceneBuilder.OnChangedVisualState += SceneBuilder3_OnChangedVisualState;
        Refresh();
    }

    void SceneBuilder3_OnChangedVisualState(SceneBuilder.ChangedVisualState obj)
    {
        Refresh();
    }

    SceneBuilder.ITreeModel model => SceneBuilder.Instance?.TreeModel;

    void Refresh()
    {
        Value = (model?.CountSelected ?? 0) > 0;
    }
}
