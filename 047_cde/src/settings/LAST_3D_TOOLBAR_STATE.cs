/*
 * NO_SAVED_VALUE is 0, so an unset stored value reads as it; FULL is 1 and SHORT 2.
 */
namespace settings
{
    public enum LAST_3D_TOOLBAR_STATE
    {
        NO_SAVED_VALUE = 0,
        FULL = 1,
        SHORT
    }
}
