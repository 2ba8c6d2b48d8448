/*
 * Holds a disable or enable switch whose Enable value is 2, not 1.
 */
namespace ralveto
{
    public enum DoubleSidedGlobal
    {
        Disable = 0,
        Enable = 2
    }
}
