// Written from its callers: the base of the scene objects a ray cast or selection hands out (ObjRender, ...).
public sealed partial class SceneBuilder
{
    public abstract class Obj
    {
    }
}
