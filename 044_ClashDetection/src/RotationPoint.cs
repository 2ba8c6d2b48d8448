/*
 * Holds the inspector-set collider, the outer and inner renderers, and the yellow and green colour
 * pairs Position3dPointMode uses to draw and recolour its point.
 */
using UnityEngine;

public class RotationPoint : MonoBehaviour
{
    [SerializeField] public SphereCollider mcollider;
    [SerializeField] public MeshRenderer meshRenderer;
    [SerializeField] public MeshRenderer meshRendererInner;

    [SerializeField] public Color yellowOuter;
    [SerializeField] public Color yellowInner;
    [SerializeField] public Color greenOuter;
    [SerializeField] public Color greenInner;
}
