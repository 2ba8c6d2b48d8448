/*
 * Holds one externally supplied instance per closed type T; Instance is null until SetInstance is
 * called, and each later call replaces it.
 */
namespace aux
{
    public class SingletonShared<T> where T : class
    {
        private static T _instance;

        public static void SetInstance(T instance)
        {
            _instance = instance;
        }

        public static T Instance => _instance;

        public static bool IsInstantiated()
        {
            return _instance != null;
        }
    }
}
