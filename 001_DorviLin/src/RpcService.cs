
namespace DorviLin
{
    /// <summary>
    /// RPC local service definitions
    /// </summary>
    public abstract class RpcService
    {
        /// <summary>
        /// This lock object is shared by every derived service because it is static.
        /// </summary>
        protected static readonly object Mutex = new object();
        public static void Register() { }

        protected RpcService() { }
    }
}
