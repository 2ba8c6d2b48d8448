// Written for the build: the blocking form of RevisionControl.GetAvatarAsync (RevisionControl.UserCapsTicketAvatar) that
// Web.StatEntryAndCheckConnect's statistics entry calls to learn the signed-in user's uuid; no file of the tree declares it.
namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>Blocks until the user record is read; on failure both outs are null.</summary>
        public static ResultInfo GetAvatar(out string avatarUrl, out string uuid, string userId)
        {
            var (res, url, id) = GetAvatarAsync(vim.AppOp.ResourceGuard.App.NewContext(nameof(GetAvatar)), userId).GetAwaiter().GetResult();
            avatarUrl = url;
            uuid = id;
            return res;
        }
    }
}
