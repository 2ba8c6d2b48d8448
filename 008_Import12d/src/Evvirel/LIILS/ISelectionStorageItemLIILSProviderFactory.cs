namespace Evvirel.LIILS
{
    /// <summary>
    /// Provides models for LIILS.
    /// </summary>
    /// <typeparam name="TSceneData">Type of serialized scene.</typeparam>
    /// <typeparam name="TObjectData">Type of serialized object.</typeparam>
    public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
    {
        /// <summary>
        /// Try to get model from specified objects.
        /// </summary>
        /// <param name="sceneData">Full serialized scene.</param>
        /// <param name="objectData">Serialized object. It can be <see langword="null"/>.</param>
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData? objectData);
    }
}
