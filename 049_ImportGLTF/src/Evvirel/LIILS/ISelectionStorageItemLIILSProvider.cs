/*
 * Declares a provider whose single Get method returns a SelectionStorageItemLIILS.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }
}
