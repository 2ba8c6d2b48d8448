/*
 * Provides the name of the named pipe and the header fields and type codes of the messages sent
 * over it. The pipe name is derived from the working folder on first use and cached in a static
 * field for the rest of the process.
 */
using System;
using System.IO.Pipes;
using System.Xml.Serialization;
using ralveto;
using vim;

namespace DorviLin
{
    public class Router
    {
        public const string EnvironmentVariable = "BELDELIN_CLIENT";
        protected static string _PIPE_NAME;
        public static string PIPE_NAME
        {
            get
            {
                if (string.IsNullOrEmpty(_PIPE_NAME))
                {
                    // The folder is lowercased before hashing, so paths that differ only in letter
                    // case map to the same pipe name.
                    ulong hash = vim.Hash.Long(ralveto.Utils.GlobalConfig.WindowsWorkingFolder().ToLowerInvariant(), 0);
                    _PIPE_NAME = string.Format(@"$BeldelinServicePipe${0}", hash);
                }
                return _PIPE_NAME;
            }

        }

        public struct Msg
        {
            public const byte TYPE_DEFAULT = 0;

            public const byte TYPE_RPCT = 61;
            public const byte TYPE_RPC = 62;
            public const byte TYPE_CONNECT = 63;

            /// <summary>
            /// The type byte is split into parts: the low six bits (`TYPE_MASK`) hold the base
            /// type, bit 64 is the broadcast flag and bit 128 is the route flag.
            /// </summary>
            public const byte TYPE_BROADCAST_BIT = 64;
            public const byte TYPE_ROUTE_BIT = 128;

            public const byte TYPE_MASK = 63;

            /// <summary>
            /// Message types as the callers name them: requests and answers are routed to their
            /// target alone; actions also reach the router's own handlers.
            /// </summary>
            public static class Type
            {
                /// <summary>
                /// For example, `rpc` is 62 | 128 = 190, and 190 &amp; `TYPE_MASK` = 62, so masking
                /// recovers the base type while the high bit selects routing.
                /// </summary>
                public const byte rpcT = TYPE_RPCT | TYPE_ROUTE_BIT;
                public const byte rpc = TYPE_RPC | TYPE_ROUTE_BIT;
                public const byte rpcT_action = TYPE_RPCT;
                public const byte rpc_action = TYPE_RPC;
                public const byte MsgConnect = TYPE_CONNECT;
            }
            public byte type;
            public byte peer_id;
            public byte src_peer_id;
            public byte dest_peer_id;
            public byte[] buf;
        };
    }
}
