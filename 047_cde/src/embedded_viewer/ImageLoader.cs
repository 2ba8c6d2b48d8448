/*
 * Loads a Texture2D from a path through ProjectHelperShared.RequestToDownloadImage with bilinear
 * filtering. A null or empty path reports null to the handler at once.
 */
using System;
using aux;
using UnityEngine;
using loader;

namespace embedded_viewer
{
    class ImageLoader : ILoader<Texture2D>
    {
        private string path;

        public ImageLoader(string path)
        {
            this.path = path;
        }

        void ILoader<Texture2D>.Load(Action<Texture2D> loadHandler)
        {
            if (!string.IsNullOrEmpty(path))
            {
                FilterMode filter = FilterMode.Bilinear;
                ProjectHelperShared.RequestToDownloadImage(path, true, filter, texture => CallCallback(loadHandler, texture));
            }
            else
            {
                CallCallback(loadHandler, null);
            }

        }

        /// <summary>
        /// A result that is not a Texture2D is logged, UnUse is called on it and the handler
        /// receives null. When no handler was given, a loaded texture is UnUse'd instead of
        /// delivered.
        /// </summary>
        private void CallCallback(Action<Texture2D> loadHandler, Texture texture)
        {
            var t2d = texture as Texture2D;
            if (t2d == null && texture != null)
            {
                Debug.LogWarning("Exception: texture is not Texture2D");
                if (texture != null)
                {
                    texture.UnUse();
                }
                texture = null;
            }
            if (loadHandler != null)
            {
                loadHandler(t2d);
            }
            else
            {
                if (texture != null)
                {
                    texture.UnUse();
                }
            }
        }
    }
}
