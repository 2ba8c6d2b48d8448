namespace vimexp
{
    /// <summary>
    /// Persistent object definition used for export / publish
    /// </summary>
    public abstract class StorageBase
    {

        /// <summary>
        /// Path of the file backing this storage.
        /// </summary>
        public string FilePath { get; protected set; }
    }
}
