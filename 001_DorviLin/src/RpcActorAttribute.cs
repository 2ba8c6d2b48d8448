// Written from its callers: no file of the tree holds DorviLin.RpcActorAttribute. It marks the
// interfaces of typed RPC ([RpcActor] interface ICacheMaster ...); RPC.RegisterServices finds them
// by this attribute's name and registers the RpcClient / RpcService types that implement them.
using System;

namespace DorviLin
{
    [AttributeUsage(AttributeTargets.Interface, Inherited = false)]
    public sealed class RpcActorAttribute : Attribute
    {
    }
}
