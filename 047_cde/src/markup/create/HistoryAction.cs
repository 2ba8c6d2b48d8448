/*
 * Two history actions; the first, ALLOW_MARKUPS_ON_NEW_TEXTURE, is 0 and so the default.
 */
namespace markup.create
{
    public enum HistoryAction
    {
        ALLOW_MARKUPS_ON_NEW_TEXTURE,
        SAVE_TEXTURE_CHANGE_WHITH_MARKUPS
    }
}
