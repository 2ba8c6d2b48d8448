using System.Runtime.CompilerServices;
using Evvirel.Clashes;
using ui6;
using UnityEngine;
using Evvirel.Extensions;

namespace ClashDetection.IgnoreClashes
{
}
