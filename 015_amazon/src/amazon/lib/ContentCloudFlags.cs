// Written for the build: the storage bits of ItemLocation.cloud_flags under the names ClouderProject's
// download path (ClouderProject.ImportExport) tests them by; the values are those of vim.ItemLocation.Flags.
namespace amazon.lib
{
    internal enum ContentCloudFlags : byte
    {
        COMPRESSION_TYPE_DEFLATE = (byte)vim.ItemLocation.Flags.DEFLATE,
        HAS_CLOUD = (byte)vim.ItemLocation.Flags.CLOUD_EXIST,
        COMPRESSION_TYPE_LZMA2 = (byte)vim.ItemLocation.Flags.LZMA2,
        COMPRESSION_TYPE_MASK = (byte)vim.ItemLocation.Flags.COMPRESS_MASK,
    }
}
