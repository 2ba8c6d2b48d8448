using vim;

namespace DorviLin
{
    /// <summary>
    /// RPC client.
    /// </summary>
    public abstract class RpcClient
    {
        /// <summary>
        /// The protected constructor means only derived types can create an instance, so subclasses
        /// supply the client behaviour.
        /// </summary>
        protected RpcClient() { }
    }
}
