/*
 * Boolean property telling whether the scene's visual operations include any hide, isolate,
 * isolate-in-transparency or transparency step. Awake subscribes it to scene load, scene close and
 * visual-state changes, and computes the first value.
 */
using aux;

public class HasHideOrTransparencyOrIsolateOpeation : EventedPropertyGet<bool>
{
    public HasHideOrTransparencyOrIsolateOpeation() : base(false)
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
        var ret = false;
        // With no tree model or a null operation list the value is false.
        if (model != null)
        {
            var qq = model.GetVisualOperations();
            ret = qq != null &&
                qq.Exists(vop => vop.Op == SceneBuilder.VisualOperationEnum.Hide ||
                    vop.Op == SceneBuilder.VisualOperationEnum.Isolate ||
                    vop.Op == SceneBuilder.VisualOperationEnum.IsolateInTransparency ||
                    vop.Op == SceneBuilder.VisualOperationEnum.Transparent);
        }

        Value = ret;
    }
}
