/*
 * Boolean property that is true while the scene tree model reports at least one post-selected
 * object. After Awake it recomputes on scene load, scene close and visual-state changes, and with
 * no model it is false.
 */
using aux;

public class HasAny3dObjectPostSelected : EventedPropertyGet<bool>
{
    public HasAny3dObjectPostSelected() : base(false)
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
        Value = (model?.CountPostSelected ?? 0) > 0;
    }
}
