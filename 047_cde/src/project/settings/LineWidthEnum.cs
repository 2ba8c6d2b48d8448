/*
 * Two line widths; Thick is 0 and so the default.
 */
namespace project.settings
{
    public enum LineWidthEnum
    {
        Thick,
        Thing
    }
}
