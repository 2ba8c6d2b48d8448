/*
 * Sets LocalTextureCache's main thread in Awake, then each frame updates the cache, checks
 * textures and logs them once whenever logTextures is ticked.
 */
using System.Threading;
using aux;
using UnityEngine;

public class LocalTextureCacheMonoController : MonoBehaviour
{
    [SerializeField]
    private bool logTextures;

    private void Awake()
    {
        LocalTextureCache.SetMainThread(Thread.CurrentThread);
    }

    private void Update()
    {
        LocalTextureCache.Update();
        
        TextureHelper.CheckForChanges();
        if (logTextures)
        {
            logTextures = false;
            TextureHelper.LogAll();
        }
    }
}
