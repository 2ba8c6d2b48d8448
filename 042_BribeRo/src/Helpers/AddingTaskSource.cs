/*
 * Enumerates the two sources a task can come from: manual entry or import.
 */
namespace BribeRo.Helpers
{
    public enum AddingTaskSource
    {
        Manual,
        Import,
    }
}
