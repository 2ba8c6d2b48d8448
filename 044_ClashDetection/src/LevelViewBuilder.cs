/*
 * Prepares the LevelView prefab with CreatePool in Start; Build returns a Spawn of it and ignores
 * viewId.
 */
using UnityEngine;

public sealed class LevelViewBuilder : NodeViewBuilder
{
    [SerializeField]
    private LevelView prefab;

    protected override void Start()
    {
        prefab.CreatePool();
    }

    public override NodeView Build(int viewId)
    {
        return prefab.Spawn<LevelView>();
    }
}
