// Stand-in for the Standard Assets image effect EdgeDetectEffectNormals (the edge outline post effect
// on the viewer camera); the viewer only switches it on and off, which enabled holds here.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class EdgeDetectEffectNormals : MonoBehaviour
    {
    }
}
