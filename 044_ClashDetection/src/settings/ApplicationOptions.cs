/*
 * Holds application-wide settings as observable fields, most of them EventedProperty values with
 * defaults and some with minimum and maximum limits. Two plain properties store their value in a
 * backing field and raise their own change event. Each of those setters compares with the stored
 * value first, so listeners are notified only on a real change. Whether antialiasing can be
 * applied is worked out from ViewerIglooControllerBridge rather than stored.
 */
using System;
using aux;

namespace settings
{
    public sealed class ApplicationOptions:ApplicationOptionsBase
    {
        /// <summary>
        /// Passed as the limits of BCFSectionBoxSizeMultiplicator below; its default of 1 sits
        /// inside this range.
        /// </summary>
        public const float minBCFSectionSize = .25f;
        public const float maxBCFSectionSize = 3f;

        /// <summary>
        /// Starts as NotExported, while the Split_ counterpart below starts as ExportedAsDataTable,
        /// so the two modes have independent defaults.
        /// </summary>
        public readonly EventedProperty<MarkupsFilterMode> Pyre2dMode = new EventedProperty<MarkupsFilterMode>(MarkupsFilterMode.NotExported);

        public readonly EventedProperty<MarkupsFilterMode> Split_Pyre2DMode =
            new EventedProperty<MarkupsFilterMode>(MarkupsFilterMode.ExportedAsDataTable);

        /// <summary>
        /// The Split_ toggles default to off for halftone and issue IDs, and to on for overlays and
        /// hyperlinks.
        /// </summary>
        public readonly EventedProperty<bool> Split_Halftone2DMode = new EventedProperty<bool>(false);
        public readonly EventedProperty<bool> Split_ShowIssueIDs = new EventedProperty<bool>(false);
        public readonly EventedProperty<bool> Split_OverlaysVisible = new EventedProperty<bool>(true);
        public readonly EventedProperty<bool> Split_ShowHyperlinks = new EventedProperty<bool>(true);
        public readonly EventedProperty<UIScaleEnum> UIScale = new EventedProperty<UIScaleEnum>(UIScaleEnum.None);
        private Navigation3dConnexionModeEnum _navigation3dConnexionMode =
            Navigation3dConnexionModeEnum.Helicopter;

        /// <summary>
        /// Constructed with a default of 1 and the two constants above as its limits.
        /// </summary>
        public EventedPropertyWithLimits<float> BCFSectionBoxSizeMultiplicator = new EventedPropertyWithLimits<float>(1f, minBCFSectionSize, maxBCFSectionSize);
        public EventedProperty<bool> IsUseCameraPosiontFromBCFEnabled = new EventedProperty<bool>();

        /// <summary>
        /// Default box side value in feet unit when creating issues
        /// </summary>
        /// <remarks>
        /// 2m = 6.56168ft
        /// Max 10m = 32.8084ft
        /// Min 0.1m = 0.328084ft
        /// </remarks>
        public readonly EventedPropertyWithLimits<float> BoxSideForIssuesWithoutSection =
            new EventedPropertyWithLimits<float>(6.56168f, 0.328084f, 32.8084f);

        /// <summary>
        /// If true, the BCF Section Box height is defined by the distance between current level, and the neighboring levels
        /// </summary>
        public readonly EventedProperty<bool> BoxHeightDefinedByNeighboringLevels = new EventedProperty<bool>(false);

        public readonly EventedProperty<bool> BoxMustIncludeAllSelectedObjectsForIssues =
            new EventedProperty<bool>(false);

        /// <summary>
        /// If true, switch to XY view on double click on issue
        /// </summary>
        public readonly EventedProperty<bool> SwitchbackOnIssueDoubleClick = new EventedProperty<bool>(true);

        public readonly EventedProperty<bool> SwitchbackOnIssueDoubleRememberedChoice =
            new EventedProperty<bool>(false);

        public event Action<Navigation3dConnexionModeEnum> Navigation3dConnexionModeChanged;
        public event Action OnIglooWideChanged;

        private IglooFOV _iglooWide;

        /// <summary>
        /// Overrides the base class rule, so antialiasing is allowed only while
        /// ViewerIglooControllerBridge is not active.
        /// </summary>
        protected override bool CanApplyAntialiasing => !ViewerIglooControllerBridge.IsActive;

        public Navigation3dConnexionModeEnum Navigation3dConnexionMode
        {
            get => _navigation3dConnexionMode;
            set
            {
                // Assigning the current mode again returns here without raising
                // Navigation3dConnexionModeChanged.
                if (_navigation3dConnexionMode == value)
                {
                    return;
                }
                
                _navigation3dConnexionMode = value;
                // Handlers receive the new mode, and the null-conditional call skips the event
                // when nothing has subscribed.
                Navigation3dConnexionModeChanged?.Invoke(_navigation3dConnexionMode);
            }
        }

        public IglooFOV IglooWide
        {
            get => _iglooWide;
            set
            {
                // Same guard as above, but OnIglooWideChanged passes no argument, so handlers must
                // read IglooWide to get the new value.
                if (_iglooWide == value) 
                {
                    return;
                }
                
                _iglooWide = value;
                OnIglooWideChanged?.Invoke();
            }
        }
    }
}
