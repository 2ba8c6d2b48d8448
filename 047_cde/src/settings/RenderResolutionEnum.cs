/*
 * None is -1, so Native is 0 and the default; DownScale2x and DownScale4x are 1 and 2.
 */
namespace settings
{
    public enum RenderResolutionEnum
    {
        None = -1,

        Native,
        DownScale2x,
        DownScale4x
    }
}
