/*
 * Generic holder of scene and object data for providers; the protected constructor lets only
 * derived types create it.
 */
namespace Evvirel.LIILS
{
    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
    {
        protected const long InstanceCadPartIdMask = 0xFFFFFFFF;

        protected TSceneData SceneData;
        protected TObjectData ObjectData;

        protected SelectionStorageItemLIILSProvider()
        {
        }
    }
}
