using System.IO.Compression;

using UnityEngine;
using UnityEngine.Rendering;

using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Vector4 = UnityEngine.Vector4;

using amazon.lib;
using vim;

public sealed partial class SceneBuilder
{ 
}
