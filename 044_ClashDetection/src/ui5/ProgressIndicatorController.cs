/*
 * Holds the model of a progress display (title, detail text, progress and an optional interruption
 * type) and paints it onto Unity UI elements assigned in the inspector. The property setters store
 * a value and raise OnChanged only when it differs, whereas RefreshModel replaces all four fields
 * without raising it. Neither path touches the UI, which changes only when Repaint is called. The
 * static Dots property supplies a one-to-three-dot animation driven by frame time.
 */
using System;
using @async;
using UnityEngine;
using UnityEngine.UI;

namespace ui5 {
    [Serializable]
    public sealed class ProgressIndicatorController {

        [SerializeField]
        private Image background;

        [SerializeField]
        private Image thumb;

        [SerializeField]
        private Text operationTitleElement;
        
        [SerializeField]
        private Text percentElement;
        
        [SerializeField]
        private Text detailInformationElement;

        private IconTypeEnum? _interruptionType;
        private float _progress;
        private string _operationTitle;
        private string _detailInformation;
        
        /// <summary>
        /// Shared by every instance, so the animation state advances on each read of Dots from any
        /// instance.
        /// </summary>
        private static int dotsCounter;
        private static float animationTime = animationInterval;
        private const int dotsTotal = 3;
        private const float animationInterval = 0.5f;
        /// <summary>
        /// Width in UI units of the thumb at full progress.
        /// </summary>
        private const float progressBarSize = 768f;


        public void Repaint() {
            
            // The background tint follows the interruption type, which may be null.
            background.color = UIHelper.InterraptionType2color(InterruptionType);
            
            // Progress at or below 0.01 hides the thumb. Above it, the thumb width is the clamped
            // progress times 768, so 0.25 gives 192 and anything over 1 gives 768.
            if (Progress > 0.01f) {
                thumb.gameObject.SetActive(true);
                var normalized = Mathf.Clamp(Progress, 0f, 1f);

                if (Mathf.Approximately(normalized, 0f)) {
                    normalized = 0f;
                }
                
                var thumbSize = thumb.rectTransform.sizeDelta;
                thumbSize.x = normalized * progressBarSize;
                thumb.rectTransform.sizeDelta = thumbSize;                
            }
            else {
                thumb.gameObject.SetActive(false);
            }

            var progress = Mathf.Clamp01(Progress);
            // Rounds up, so 0.421 shows "43 %" and 0.005 shows "1 %" even though the thumb is
            // hidden.
            percentElement.text = $"{Mathf.CeilToInt(progress * 100f)} %";
            operationTitleElement.text = OperationTitle;
            detailInformationElement.text = DetailInformation;
        }

        public event Action OnChanged;

        /// <summary>
        /// Sets all four fields without raising OnChanged, so a caller using it has to call Repaint
        /// itself.
        /// </summary>
        public void RefreshModel(
            string operationTitle, string detailInformation, float progress, IconTypeEnum? interruptionType
        ) {
            _operationTitle = operationTitle;
            _detailInformation = detailInformation;
            _progress = progress;
            _interruptionType = interruptionType;
        }

        public IconTypeEnum? InterruptionType {
            get => _interruptionType;
            set {
                if (_interruptionType == value) {
                    return;
                }

                _interruptionType = value;
                OnChanged?.Invoke();
            }
        }

        public float Progress {
            get => _progress;
            set {
                // Changes within Mathf.Approximately's tolerance are ignored and raise no event.
                if (Mathf.Approximately(_progress, value)) {
                    return;
                }

                _progress = value;
                OnChanged?.Invoke();
            }
        }

        public string OperationTitle {
            get => _operationTitle;
            set {
                if (_operationTitle == value) {
                    return;
                }

                _operationTitle = value;
                OnChanged?.Invoke();
            }
        }

        public string DetailInformation {
            get => _detailInformation;
            set {
                if (_detailInformation == value) {
                    return;
                }

                _detailInformation = value;
                OnChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns one to three dots. Each read also advances the animation by Time.deltaTime, so
        /// reading it more than once per frame speeds it up.
        /// </summary>
        public static string Dots {
            get {
                UpdateDots();
                return String.Empty.PadLeft(dotsCounter + 1, '.');
            }
        }


        /// <summary>
        /// Each time the accumulated frame time passes 0.5 seconds, the counter steps 0, 1, 2 and
        /// back to 0.
        /// </summary>
        static void UpdateDots() {
            animationTime -= Time.deltaTime;
            if (animationTime < 0f) {
                dotsCounter = (dotsCounter + 1) % dotsTotal;
                animationTime = animationInterval;
            }
        }
    }
}
