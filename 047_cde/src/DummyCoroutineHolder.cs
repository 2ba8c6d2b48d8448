/*
 * An empty MonoBehaviour exposed as one shared instance through Singleton.
 */
using aux;

#nullable enable
public class DummyCoroutineHolder : UnityEngine.MonoBehaviour
{
    
    public static DummyCoroutineHolder Instance => Singleton<DummyCoroutineHolder>.Instance;


}
