/*
 * Generic base for providers that carry scene and object data, constructible only by subclasses.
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
