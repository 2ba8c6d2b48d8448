// Written from its callers: the entity properties side (ISceneProps) of the open scene's tree
// model, reached through the scene builder; null while no scene is built.
public static class SceneProps
{
    public static SceneBuilder.ISceneProps Instance => SceneBuilder.Instance?.scenePropsImpl;
}
