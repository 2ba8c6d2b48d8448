/*
 * Loads an image by path into a UI Image through the texture cache and announces every texture it
 * sets, including null, through OnImageSet.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;
namespace issueTracker.chat
{
    public class ImageViewComponent : MonoBehaviour
    {
        [SerializeField]
        private Image image;

        public event Action<Texture> OnImageSet;

        public void Dispose()
        {
            TextureCache.UnuseOverrideSpriteTexture(image);
        }
        
        public void SetTexture(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                // Downloads with point filtering. SetImage runs as the callback, not inside
                // SetTexture.
                ProjectHelperShared.RequestToDownloadImage(path, true, FilterMode.Point, SetImage);
            }
            else
            {
                // A null or empty path clears the image directly, without any download.
                SetImage(null);
            }
        }
        
        private void SetImage(Texture texture)
        {
            TextureCache.RefreshOverrideSprite(image, texture);
            OnImageSet?.Invoke(texture);
        }
    }
}
