// Stand-in for the Sublime portal plug-in's component (SublimePortalPlugin): holds its output
// settings and, on Awake, builds its rig of six 90-degree face cameras under itself; nothing is
// rendered or sent to a room.
using UnityEngine;

public class SublimePortalPlugin : MonoBehaviour
{
    public enum EOutputType { Window = 0, SharedDX11 = 1 }

    public enum EOutputSize { _1024 = 1024, _2048 = 2048, _3072 = 3072, _4096 = 4096 }

    public EOutputType OutputType;
    public EOutputSize OutputSize = EOutputSize._2048;
    public bool RenderBackFace;

    private static readonly Vector3[] faces = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right, Vector3.up, Vector3.down };

    private void Awake()
    {
        foreach (var face in faces)
        {
            var go = new GameObject("PortalCamera " + face);
            go.transform.SetParent(transform, false);
            go.transform.localRotation = Quaternion.LookRotation(face, face == Vector3.up || face == Vector3.down ? Vector3.forward : Vector3.up);
            go.AddComponent<Camera>().fieldOfView = 90f;
        }
    }
}
