/*
 * Load has an empty body, so calling it does nothing.
 */
namespace SharedGui
{
    public static class SharedGuiInitializer
    {
        public static void Load()
        {
        }
    }
}
