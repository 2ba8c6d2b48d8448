/*
 * Generic base for selection item providers. It stores scene and object data for subclasses and
 * has a low-32-bit mask constant; its protected constructor allows only derived instances.
 */
using System.Diagnostics.CodeAnalysis;
using vim;
using vim.SearchProto;

namespace Evvirel.LIILS
{
    [SuppressMessage("ReSharper", "AssignmentIsFullyDiscarded")]
    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData> 
    {
        protected const long InstanceCadPartIdMask = 0xFFFFFFFF;
        
        protected TSceneData SceneData;
        protected TObjectData ObjectData;
        
        protected SelectionStorageItemLIILSProvider() {}
    }
}
