using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SSet
{
    /// <summary>
    /// Container for setting identical props for multiple scroll objects in scene, hard link scroll objects
    /// </summary>
    public class LinkedScrolls : MonoBehaviour
    {
        /// <summary>
        /// Main scroll in container that use for ScrollRect behavior (calculation and input). Other sroll objects ore follower objects
        /// </summary>
        public MyScroll mainScroll { get; private set; }
        
        /// <summary>
        /// Scroll objects that sets in specific state (position and props)
        /// </summary>
        [SerializeField]
        List<MyScroll> scrolls = new List<MyScroll>();
        /// <summary>
        /// Container scrolls without main scroll
        /// </summary>
        List<MyScroll> followers = new List<MyScroll>();

        [SerializeField] private MyScroll startedMainScroll;

        /// <summary>
        /// Each scroll's act event makes it the main scroll, so whichever scroll raised it drives
        /// the others. Without startedMainScroll the first listed scroll leads, so the list must
        /// not be empty.
        /// </summary>
        private void Awake()
        {
            foreach (var scroll in scrolls)
            {
                // Copied into a local so each lambda holds its own scroll rather than a shared
                // loop variable.
                var thisScroll = scroll;
                thisScroll.act += () => RebuildScrolls(thisScroll);
            }

            if (startedMainScroll == null)
            {
                startedMainScroll = scrolls[0];
            }
            
            RebuildScrolls(startedMainScroll);
        }

        /// <summary>
        /// Runs after the frame's scroll input so the followers copy the main position set in that
        /// frame. Mathf.Approximately skips tiny differences and avoids needless writes.
        /// </summary>
        private void LateUpdate()
        {
            foreach (var scroll in followers)
            {
                if (Mathf.Approximately(scroll.verticalNormalizedPosition, mainScroll.verticalNormalizedPosition))
                {
                    continue;
                }

                scroll.verticalNormalizedPosition = mainScroll.verticalNormalizedPosition;
            }
        }

        /// <summary>
        /// Set scroll as a main scroll, MB need to detect scrol as a main
        /// </summary>
        /// <param name="scroll"></param>
        private void RebuildScrolls(MyScroll scroll)
        {
            // The followers list is rebuilt only when the main scroll changes, so repeated events
            // from the current main scroll cost nothing.
            if (mainScroll != scroll)
            {
                mainScroll = scroll;
                followers = new List<MyScroll>(this.scrolls);
                followers.Remove(mainScroll);
            }
        }

        /// <summary>
        /// Set width props for all scroll objects
        /// </summary>
        public void SetContentWidth(float w)
        {
            // Only scrolls with a horizontal scrollbar get the new width; the others keep their
            // content width.
            foreach (var scroll in scrolls)
            {
                if (scroll.horizontalScrollbar != null)
                {
                    var size = scroll.content.sizeDelta;
                    size.x = w;
                    scroll.content.sizeDelta = size;
                }
            }
        }

        /// <summary>
        /// Set height props for all scroll objects
        /// </summary>
        public void SetContentHeight(float h)
        {
            foreach (var scroll in scrolls)
            {
                var size = scroll.content.sizeDelta;
                size.y = h;
                scroll.content.sizeDelta = size;
            }
        }

        public void SetContentTopOffset(float offset)
        {
            if (mainScroll is not null)
            {
                UIHelperShared.SetTopOffset(mainScroll, offset);
            }
            // followers starts empty, so before Awake only the main scroll, if set, is offset.
            followers?.ForEach(f => UIHelperShared.SetTopOffset(f, offset));
        }
        
        /// <summary>
        /// Needs mainScroll to be set, which happens in Awake.
        /// </summary>
        public float GetContentTopOffset() => UIHelperShared.TopOffset(mainScroll);
        
        /// <summary>
        /// Enable/Disable all scroll objects
        /// </summary>
        public void SetActiveScrolls(bool value)
        {
            foreach (var scroll in scrolls)
            {
                scroll.enabled = value;
            }
        }
    }
}
