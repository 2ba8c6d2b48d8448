// Written from its callers (Scene.LightingType, the graphics preferences): the scene environment's lighting setup.
namespace vim
{
    public class EnvironmentDef
    {
        public enum LightingType
        {
            NoLights,
            Realtime,
            LightMapBaking,
        }
    }
}
