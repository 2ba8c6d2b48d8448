/*
 * Declares a provider whose Get call yields a SelectionStorageItemLIILS for a search selection.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }
}
