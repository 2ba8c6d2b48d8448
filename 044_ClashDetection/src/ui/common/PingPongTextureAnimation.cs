/*
 * A TextureAnimation that plays its frames forward and then backward, holding the first frame for
 * startPauseInterval and the last frame for endPauseInterval.
 */
namespace ui.common
{
    using System;
    using UnityEngine;

    public sealed class PingPongTextureAnimation : TextureAnimation
    {
        [SerializeField]
        private float startPauseInterval;
        [SerializeField]
        private float endPauseInterval;

        [NonSerialized]
        private int startPauseBuffer;
        [NonSerialized]
        private int endPauseBuffer;
        [NonSerialized]
        private int framesCount;

        protected override void Start()
        {
            // Each pause buffer is half its interval in frames, because the ping-pong passes
            // through it once going in and once coming back; e.g. 1 s at 10 fps gives 5 frames and
            // one second on the first texture.
            this.startPauseBuffer = Convert.ToInt32(this.startPauseInterval * this.framesPerSecond / 2);
            this.endPauseBuffer = Convert.ToInt32(this.endPauseInterval * this.framesPerSecond / 2);

            // The ping-pong range is the textures plus both pause buffers.
            this.framesCount = this.textures.Length + this.startPauseBuffer + this.endPauseBuffer;
            base.Start();
        }

        protected override int Index
        {
            get
            {
                // Values of Mathf.PingPong up to startPauseBuffer + 1 map to frame 0, and values
                // past textures.Length + startPauseBuffer map to the last frame; Convert.ToInt32
                // rounds to the nearest index rather than truncating.
                return Convert.ToInt32(Mathf.Clamp(Mathf.PingPong(Time.time * this.framesPerSecond, this.framesCount) - this.startPauseBuffer - 1, 0, this.textures.Length - 1));
            }
        }
    }
}
