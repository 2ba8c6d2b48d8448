/*
 * Drives a radial loading spinner at a fixed frame rate: Update accumulates frame time, and
 * RunFrame spends it in steps of 1/fps, advancing a progress value that loops from 0 to 1 over
 * duration seconds. Animation maps progress onto the image, growing the fill clockwise in the
 * first half and shrinking it counter-clockwise in the second. Enabling the component starts the
 * cycle from zero when it has not started yet.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Mobile.ui
{
    public class LoadingAnimation : MonoBehaviour
    {
        [SerializeField] private Image image;
        [SerializeField] private float duration;
        [SerializeField] private int fps = 30;

        private float currentTime;
        private bool isEnabled;
        private bool started;

        private float frameDuration;
        private float frameUpdTime;
        private float progress;

        private void Awake()
        {
            // Frame length in seconds, e.g. the default fps of 30 gives about 0.033.
            frameDuration = 1f / fps;
        }

        /// <summary>
        /// Keeps the frame length in step with fps edits made in the inspector during play mode.
        /// </summary>
        private void OnValidate()
        {
            if (Application.isPlaying)
            {
                frameDuration = 1f / fps;
            }
        }

        private void Update()
        {
            if (!started)
            {
                return;
            }

            frameUpdTime += Time.deltaTime;
            if (frameUpdTime < frameDuration)
            {
                return;
            }

            RunFrame();
        }

        private void RunFrame()
        {
            // Each step advances by at most one frame length, and leftover time stays in
            // frameUpdTime; if a whole frame remains, RunFrame recurses to catch up, e.g. 0.07 s
            // at 30 fps runs two steps and keeps about 0.003.
            var deltaTime = Mathf.Min(frameUpdTime, frameDuration);
            frameUpdTime -= frameDuration;
            
            RefreshProgress(deltaTime);
            Animation();

            if (frameUpdTime >= frameDuration)
            {
                RunFrame();
            }
        }

        private void OnEnable()
        {
            isEnabled = true;
            RefreshState();
        }

        private void OnDisable()
        {
            isEnabled = false;
            RefreshState();
        }

        private void RefreshState()
        {
            var s = isEnabled;
            if (s && s != started)
            {
                StartAnimation();
            }
        }

        private void StartAnimation()
        {
            currentTime = 0;
            started = true;

            frameUpdTime = 0f;
        }

        private void Animation()
        {
            // Example: progress 0.25 gives a clockwise fill of 0.5, progress 0.5 gives a full
            // fill, and progress 0.9 gives 0.8 inverted to 0.2 counter-clockwise.
            image.fillClockwise = progress <= 0.5;
            var val = progress % 0.5f / 0.5f;
            if (progress >= 0.5f && progress < 1f)
            {
                val = 1 - val;
            }
            image.fillAmount = val;
        }

        private void RefreshProgress(float deltaTime)
        {
            currentTime += deltaTime;
            progress = currentTime / duration;
            progress = Mathf.Clamp01(progress);
            // Progress is clamped before the wrap, so the last step of a cycle shows progress 1
            // and the next step counts from zero again.
            if (currentTime >= duration)
            {
                currentTime = 0;
            }
        }
    }
}
