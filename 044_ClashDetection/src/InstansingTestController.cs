/*
 * Draws 100 instances of a mesh through GPU instancing every time the camera culls. The instances
 * are scattered around a reference object and take on its rotation and scale. Matrices are built
 * once into a static array and then updated in place. Because the array is static, every instance
 * of this component shares the same matrices.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public sealed class InstansingTestController : MonoBehaviour
{
    private void OnPreCull()
    {
        var matricies = GetMatriciesForInstancingTest(reference.transform.position, reference.transform.rotation, reference.transform.localScale);
        Graphics.DrawMeshInstanced(mesh, 0, material, matricies);
    }

    #region Private context

    [SerializeField] Mesh mesh = null;
    [SerializeField] Material material = null;
    [SerializeField] GameObject reference = null;

    const int instancesCount = 100;
    const float radius = 50;

    static Matrix4x4[] instancingMatricies;

    static Matrix4x4[] GetMatriciesForInstancingTest(Vector3 origin, Quaternion rot, Vector3 scale)
    {
        // After the first call, each instance keeps its stored position and only takes the current
        // rotation and scale. Moving the reference object therefore does not move the instances.
        if (instancingMatricies != null)
        {
            for (int i = 0; i < instancesCount; i++)
            {
                //rotate positions
                Vector3 position = instancingMatricies[i].GetPosition();
                instancingMatricies[i].SetTRS(position, rot, scale);
            }
            return instancingMatricies;
        }

        instancingMatricies = new Matrix4x4[instancesCount];

        Matrix4x4 tmpMatrix = new Matrix4x4();
        var pos = origin;
        for (int i = 0; i < instancesCount; i++)
        {
            tmpMatrix.SetTRS(pos, rot, scale);
            instancingMatricies[i] = tmpMatrix;
            // The next position is picked after the store, so instance 0 sits exactly at the
            // origin and instances 1 to 99 are placed at random within 50 units of it.
            pos = origin + Random.insideUnitSphere * radius;
        }

        return instancingMatricies;
    }
    #endregion
}
