// Written from its caller: no file of the tree holds DorviLin.UnusedAttribute. AppCadMasterClient
// marks an RPC method with it that no app of the suite calls any more; it changes nothing at run time.
using System;

namespace DorviLin
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Class, Inherited = false)]
    public sealed class UnusedAttribute : Attribute
    {
    }
}
