/*
 * Holds the 2D-view controls of the bottom toolbar and keeps them in step with the active
 * connection. RefreshView reads the connection's view2D flags to show or hide individual toggles.
 * The nested LayoutController resizes a left spacer from the container width, but only on a Tick
 * after something has marked the layout dirty. MarkupsFilterTumblers turns three toggle buttons
 * into a filter-mode selector: it reports clicks through an event and shows whichever mode it is
 * told to show. The issue-bubble trigger lets a hotkey press the 2D bubbles toggle.
 */
using System;
using System.Collections;
using aux;
using input2;
using settings;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public partial class BottomToolbar_ui7
{
    [Serializable]
    private partial class Container2DLayout
    {
        /// <summary>
        /// Groups three toggles into a one-of-three selector for the markups filter mode. A click
        /// only raises OnFilterModeClicked; the shown selection changes only when SetFilterMode is
        /// called.
        /// </summary>
        [Serializable]
        public class MarkupsFilterTumblers
        {
            [SerializeField] private GameObject container;
            [SerializeField] private ToggleButton6 togglePins;
            [SerializeField] private ToggleButton6 toggleMarkups;
            [SerializeField] private ToggleButton6 toggleNone;

            public event Action<MarkupsFilterMode> OnFilterModeClicked;
            
            public void Init()
            {
                RegisterButton(togglePins, MarkupsFilterMode.PinsOnly);
                RegisterButton(toggleMarkups, MarkupsFilterMode.PinsAndMarkups);
                RegisterButton(toggleNone, MarkupsFilterMode.None);
            }

            public void SetIsActive(bool value)
            {
                container.SetActive(value);
            }


            /// <summary>
            /// Turns on the button that matches mode and turns off the other two. Any value other
            /// than these three modes leaves all three buttons off.
            /// </summary>
            public void SetFilterMode(MarkupsFilterMode mode)
            {
                togglePins.SetState(mode == MarkupsFilterMode.PinsOnly);
                toggleMarkups.SetState(mode == MarkupsFilterMode.PinsAndMarkups);
                toggleNone.SetState(mode == MarkupsFilterMode.None);
            }

            void FireFilterModeClicked(MarkupsFilterMode mode)
            {
                OnFilterModeClicked?.Invoke(mode);
            }

            /// <summary>
            /// The closure captures mode, so each button always reports its own fixed mode when
            /// clicked.
            /// </summary>
            private void RegisterButton(ToggleButton6 btn, MarkupsFilterMode mode)
            {
                btn.OnClick.AddListener(() => { FireFilterModeClicked(mode); });
            }
        }

        /// <summary>
        /// Keeps leftOffsetContainer's minimum width equal to the share of the container width that
        /// the left-part elements take by flexible width, so the left spacer scales with the
        /// container.
        /// </summary>
        [Serializable]
        private class LayoutController
        {
            [SerializeField] private LayoutElement leftOffsetContainer;
            [SerializeField] private LayoutElement[] allElements;
            [SerializeField] private LayoutElement[] leftPartElements;
            [SerializeField] private LayoutElement containerToggleGyroscope;
            [SerializeField] private RectTransform container;
            
            /// <summary>
            /// partsCount and leftOffsetPartsCount are the sums of flexibleWidth over allElements
            /// and leftPartElements, computed once in Init. The gyroscope container counts toward
            /// them only when the device supports a gyroscope.
            /// </summary>
            private float partsCount;
            private float leftOffsetPartsCount;
            private float lastContainerWidth;

            private bool isActive;
            private bool isLayoutDirty;
            
            public void Init()
            {
                // A resolution change alters the container width, so it marks the layout for
                // recalculation on the next active Tick.
                Events.Subscribe<ResolutionChange>((_) => {SetLayoutDirty();});

                var isGyroscopeSupported = GyroscopeController.IsGyroscopeSupported;

                partsCount = 0;
                foreach (var e in allElements)
                {
                    if (e != containerToggleGyroscope || isGyroscopeSupported)
                    {
                        partsCount += e.flexibleWidth;
                    }
                }

                leftOffsetPartsCount = 0;
                foreach (var e in leftPartElements)
                {
                    if (e != containerToggleGyroscope || isGyroscopeSupported)
                    {
                        leftOffsetPartsCount += e.flexibleWidth;
                    }
                }

                // A width of zero or less means the layout has not been built yet, so the routine
                // waits for a real width before marking the layout dirty.
                if (container.rect.width <= 0)
                {
                    DummyCoroutineHolder.Instance.StartCoroutine(WaitForContainerSizeInitRoutine());
                }
                else
                {
                    SetLayoutDirty();
                }

                SetLayoutDirty();
            }

            /// <summary>
            /// The layout is recalculated only while active and dirty. Changes made while hidden
            /// are applied on the first Tick after SetIsActive(true).
            /// </summary>
            public void Tick()
            {
                if (!isActive)
                {
                    return;
                }

                if (isLayoutDirty)
                {
                    RefreshLeftLayoutWidth();
                }
            }

            public void SetIsActive(bool value)
            {
                isActive = value;
            }

            private void SetLayoutDirty()
            {
                isLayoutDirty = true;
            }
            
            /// <summary>
            /// Clears the dirty flag, then derives the spacer width. Example: flexible widths 1, 2
            /// and 1 in allElements give partsCount 4. With one left part of width 1 and an
            /// 800-wide container, partWidth is 200 and the spacer's minWidth becomes 200.
            /// </summary>
            private void RefreshLeftLayoutWidth()
            {
                isLayoutDirty = false;
                
                lastContainerWidth = container.rect.width;

                var partWidth = lastContainerWidth / partsCount;

                var leftOffsetContainerWidth = partWidth * leftOffsetPartsCount;

                leftOffsetContainer.minWidth = leftOffsetContainerWidth;
            }

            /// <summary>
            /// Runs on DummyCoroutineHolder because this plain serializable class is not a
            /// MonoBehaviour and cannot start coroutines itself. It skips at least one frame, then
            /// polls every frame until the container has a positive width.
            /// </summary>
            private IEnumerator WaitForContainerSizeInitRoutine()
            {
                yield return null;

                while (container.rect.width <= 0)
                {
                    yield return null;
                }
                
                SetLayoutDirty();
            }
        }
        
        public ToggleButton6 ToggleHalftone;
        public ToggleButton6 ToggleIssuesIDs;
        public MarkupsFilterTumblers MarkupsFilter;
        public ToggleButton6 ToggleIssueBubbles;
        public ToggleButton6 ToggleIssuesMarkups;
        
        [SerializeField] private LayoutController layoutController;

        public void Tick()
        {
            layoutController.Tick();
        }


        public void SetIsActive(bool value)
        {
            layoutController.SetIsActive(value);
        }

        /// <summary>
        /// Applies the connection's view2D flags. The issue IDs toggle shows when either its IT
        /// flag or its 2D flag is set.
        /// </summary>
        public void RefreshView(BottomToolbar.IConnection connection)
        {
            var b = connection.view2D;

            showIssueBubble2DEnabled.Value = b.showIssueBubblesToggle2D;
            ToggleIssuesIDs.gameObject.SetActive(b.showIssueIdsToggleIT || b.showIssueIdsToggle2D);
            ToggleIssuesMarkups.gameObject.SetActive(b.showOtherMarkupsIT_Toggle);
            MarkupsFilter.SetIsActive(b.markups3WayToggleVisible);
            ToggleHalftone.gameObject.SetActive(b.halftone2dToggleVisible);
        }

        /// <summary>
        /// Whether the issue-bubble feature is enabled for 2D, as set by RefreshView. The hotkey
        /// trigger reports this value as its state, not the toggle's own on/off state.
        /// </summary>
        private EventedProperty<bool> showIssueBubble2DEnabled = new EventedProperty<bool>(false);

        /// <summary>
        /// The trigger presses the 2D bubbles toggle through its OnClick and takes its name from
        /// the processed button name.
        /// </summary>
        public TriggerData BuildTriggerDataShowIssuesBubbles(HotKeyConfig cfg)
        {
            return new TriggerData(UIHelperShared.ProcessBtnName(ToggleIssueBubbles.name), ToggleIssueBubbles.OnClick.Invoke,
                () => showIssueBubble2DEnabled.Value,
                cfg);
        }

        /// <summary>
        /// Writes the clicked filter mode into the current settings' Pyre2dMode property.
        /// </summary>
        private void FilterModeClickedHandler(MarkupsFilterMode mode)
        {
            currentSettings.Pyre2dMode.Value = mode;
        }
    }
}
