/*
 * Plain holder for an image's position, scale and absolute offset; the constructor's offset
 * argument fills position.
 */
using UnityEngine;

namespace markup.create
{
    public class ImgProps
    {
        public Vector2 position;
        public float scale;

        public Vector2 absoluteOffset;

        public ImgProps(Vector2 offset, float scale, Vector2 absoluteOffset)
        {
            this.position = offset;
            this.scale = scale;
            this.absoluteOffset = absoluteOffset;
        }
    }
}
