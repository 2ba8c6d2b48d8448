/*
 * Cycles a button's normal background through an array of textures while playing. The frame is
 * chosen from Time.time rather than from a frame counter, so the rate does not depend on frame
 * rate. Play and Stop only set Active and reset the index. Update does the work and skips while
 * the button is disabled, passive or blocked.
 */
using UnityEngine;
using iGUI;
namespace ui
{
    [RequireComponent(typeof(iGUIButtonExtended))]
    public class TextureAnimation : MonoBehaviour
    {
        public Texture2D[] textures;
        public float framesPerSecond = 0.5f;
        private iGUIButtonExtended holder = null;
        [System.ComponentModel.DefaultValue(false)]
        public bool Active { get; private set; }
        int currentIndex = -1;
        public void Play()
        {
            currentIndex = 0;
            Active = true;
        }
        public void Stop()
        {
            Active = false;
            currentIndex = 0;
        }
        void Awake()
        {
            holder = GetComponent<iGUIButtonExtended>();
            currentIndex = 0;
        }
        void Update()
        {
            if (!Active || !holder.enabled || holder.Passive || holder.Blocked)
            {
                return;
            }
            // Picks a frame by time; Repeat over Length cycles through every texture,
            // and the value is floored to get the index.
            int nextIndex = Mathf.FloorToInt(Mathf.Repeat(Time.time * framesPerSecond, textures.Length));
            if (currentIndex != nextIndex)
            {
                currentIndex = nextIndex;
                setTexture(currentIndex);
            }
        }
        void setTexture(int index)
        {
            if (index < textures.Length)
            {
                holder.style.normal.background = textures[index];
            }
        }
    }
}
