/*
 * Creates object pools for room and level row prefabs and spawns a view by type id, returning null
 * for any other id.
 */
using UnityEngine;

public sealed class RoomsNodeViewBuilder : NodeViewBuilder
{
    [SerializeField]
    private RoomNodeView roomPrefab;
   
    [SerializeField]
    private LevelNodeView levelPrefab;

    public const int RoomViewId = 0;

    public const int LevelViewId = 1;

    protected override void Start()
    {
        ObjectPoolExtensions.CreatePool(roomPrefab);
        ObjectPoolExtensions.CreatePool(levelPrefab);
    }

    public override NodeView Build(int viewId) =>
        viewId switch
        {
            RoomViewId  => roomPrefab.Spawn(),
            LevelViewId => levelPrefab.Spawn(),
            _           => null
        };
}
