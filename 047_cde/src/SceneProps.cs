// Written from its callers: the entity properties side (ISceneProps) of the open scene's tree
// model, reached through the opened scene builder (Handle: its tree model is read while the project opens,
// before the 3D scene is loaded); null while no scene is open.
public static class SceneProps
{
    public static SceneBuilder.ISceneProps Instance => SceneBuilder.Handle?.scenePropsImpl;
}
