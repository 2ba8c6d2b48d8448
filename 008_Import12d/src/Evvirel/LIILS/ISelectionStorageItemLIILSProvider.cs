using vim.SearchProto;

namespace Evvirel.LIILS
{
    /// <summary>
    /// Provides selection storage item required by LIILS.
    /// </summary>
    public interface ISelectionStorageItemLIILSProvider
    {
        /// <summary>
        /// Get selection storage required for export in LIILS.
        /// </summary>
        SelectionStorageItemLIILS Get();
    }
}
