using System.Runtime.CompilerServices;
using Evvirel.Clashes;
using ui6;
using UnityEngine;

namespace ClashDetection.IgnoreClashes
{
}
