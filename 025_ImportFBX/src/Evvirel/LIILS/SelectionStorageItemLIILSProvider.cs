/*
 * Generic base that only holds scene data and object data for derived providers to fill in.
 */
using vim;

namespace Evvirel.LIILS;

public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
{
    protected const long InstanceCadPartIdMask = 0xFFFFFFFFL;
    protected TSceneData SceneData;
    protected TObjectData ObjectData;
    protected SelectionStorageItemLIILSProvider() { }
}
