/*
 * Declares a source that returns a SelectionStorageItemLIILS value from Get.
 */
using vim.SearchProto;

namespace Evvirel.LIILS;

public interface ISelectionStorageItemLIILSProvider
{
    SelectionStorageItemLIILS Get();
}
