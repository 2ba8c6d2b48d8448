/*
 * Shows a read-only list of strings as one comma-separated hypertext line, where each item can be
 * clickable. A small state machine (Empty, Collapsed, Expanded) held in stateProp drives which
 * holder is shown and how tall the layout is. Refresh rebuilds the text, moves the state to Empty
 * or out of it, and updates the expand toggle. The toggle is shown when expanded, and when
 * collapsed only if the text, measured with a TextGenerator at the current DPI scale, is taller
 * than the free space.
 */
using System.Linq;
using System.Collections.Generic;
using aux;
using info.components;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;

namespace info
{
    public sealed class ListReadonlyInfoView : MonoBehaviour, IInfoFieldView<IssueInfoData.ReadonlyList<string>>
    {
        /// <summary>
        /// Empty means no text; Collapsed and Expanded differ only in layout height and toggle
        /// state.
        /// </summary>
        private enum State
        {
            Empty,
            Collapsed,
            Expanded,
        }

        #region Properties

        string IInfoFieldView.FieldName
        {
            set { }
        }

        #endregion


        #region Exposed Fields

        [SerializeField] private RectTransform          container = null;
        [SerializeField] private GameObject             emptyViewHolder = null;
        [SerializeField] private GameObject             normalViewHolder = null;
        [SerializeField] private GameObject             expandedToggleHolder = null;
        [SerializeField] private ToggleButton6          expandedToggle = null;
        [SerializeField] private ListHypertextComponent textComponent = null;
        [SerializeField] private LayoutElement          layout = null;
        [SerializeField] private LayoutFreeSpaceEstimator freeSpaceEstimator = null;

        #endregion


        #region Private fields

        /// <summary>
        /// StateProp_OnChanged is subscribed in Awake, so holder visibility and layout height
        /// follow the value set here.
        /// </summary>
        private readonly EventedProperty<State>
            stateProp = new EventedProperty<State>();

        /// <summary>
        /// Set by SetTotalAvailableWidth and read by the overflow check; 0 until the first call.
        /// </summary>
        private float totalAvailableWidth;
        /// <summary>
        /// Created on first measurement and reused after that.
        /// </summary>
        private TextGenerator labelSizeCheckerTextGen;

        #endregion


        #region Exposed Methods

        public void SetTotalAvailableWidth(float totalAvailableWidth)
        {
            this.totalAvailableWidth = totalAvailableWidth;

            // Only the collapsed, non-empty state depends on width: Expanded always shows the
            // toggle and Empty never does.
            if (stateProp.Value == State.Collapsed &&
                textComponent.IsEmpty is false)
            {
                RefreshExpandedToggleState();
            }
        }

        public void Refresh(IssueInfoData.ReadonlyList<string> data)
        {
            RefreshTextComponent(data.Elements, data.OnClick);

            if (textComponent.IsEmpty)
            {
                // A non-empty refresh keeps the current Collapsed or Expanded state, and leaves
                // Empty only by going to Collapsed.
                stateProp.Value = State.Empty;
            }
            else if (stateProp.Value == State.Empty)
            {
                stateProp.Value = State.Collapsed;
            }

            RefreshExpandedToggleState();
        }

        private void RefreshTextComponent(ICollection<string> textStrings, System.Action<string> onClick)
        {
            var sequence = new List<ListHypertextComponent.Item>();

            if (textStrings != null)
            {
                sequence.Capacity = textStrings.Count;

                // One separator instance is shared between every pair of items, and none is added
                // before the first item.
                var separatorItem = new ListHypertextComponent.Item()
                {
                    caption = ", "
                };

                foreach (var textString in textStrings)
                {
                    if (sequence.Any())
                    {
                        sequence.Add(separatorItem);
                    }

                    System.Action clickHandler = null;
                    if (onClick is not null)
                    {
                        // Each closure captures its own string, so a click reports the caption
                        // that was clicked.
                        clickHandler = () => { onClick(textString); };
                    }

                    var item = new ListHypertextComponent.Item()
                    {
                        caption = textString,
                        clickCallback = clickHandler
                    };

                    sequence.Add(item);
                }
            }
                    
            // When textStrings is null, an empty sequence is passed.
            textComponent.Refresh(sequence);
        }

        public void Clear()
        {
            textComponent.Clear();
        }

        void IInfoFieldView.SetVisible(bool visible)
        {
            container.gameObject.SetActive(visible);
        }

        #endregion

        #region Monobehaviour

        private void Awake()
        {
            expandedToggle.OnClick.AddListener(ExpandedToggle_OnClick);

            stateProp.SetHandlerAndCall(StateProp_OnChanged);
        }

        #endregion

        #region Internal

        private void ExpandedToggle_OnClick()
        {
            // In the Empty state no case matches, so the state stays as it is.
            switch (stateProp.Value)
            {
                case State.Expanded:
                    stateProp.Value = State.Collapsed;
                    break;
                case State.Collapsed:
                    stateProp.Value = State.Expanded;
                    break;
            }

            RefreshExpandedToggleState();
        }

        private void StateProp_OnChanged(State state)
        {
            emptyViewHolder.SetActive(state == State.Empty);
            normalViewHolder.SetActive(state != State.Empty);

            // preferredHeight -1 leaves the height to the content; other states are held at
            // minHeight.
            layout.preferredHeight = state == State.Expanded
                ? -1
                : layout.minHeight;
        }

        private void RefreshExpandedToggleState()
        {
            var state = stateProp.Value;

            // Collapsed shows the toggle only when the text would be cut off; Empty always hides
            // it.
            var isExpandedToggleActive = state switch
            {
                State.Expanded => true,
                State.Collapsed => CheckTotalValueLabelWillShorten(),
                _ => false
            };
            
            expandedToggleHolder.SetActive(isExpandedToggleActive);
            expandedToggle.SetState(state == State.Expanded);
        }

        private bool CheckTotalValueLabelWillShorten()
        {
            var estimateFreeSpace = freeSpaceEstimator.GetEstimateFreeSpace(totalAvailableWidth);
            var estimateHeight = GetEstimateHeight(estimateFreeSpace);
            
            return estimateHeight > estimateFreeSpace.y;
        }

        private float GetEstimateHeight(Vector2 size)
        {
            var text = textComponent.Text;
            var generationSettings = textComponent.GetGenerationSettings(size);
            // The text is measured in pixels at the UI DPI scale, then divided and rounded back to
            // points. For example, at scale 1.5 a 50 px height gives 33.33, which rounds to 33.
            generationSettings.scaleFactor = RetinaSupport.uiDPIScale;

            // The first text's length only sets the generator's starting capacity.
            labelSizeCheckerTextGen ??= new TextGenerator(text.Length);
            var heightInPixels = labelSizeCheckerTextGen.GetPreferredHeight(text, generationSettings);
            var heightInPoints = Mathf.Round(heightInPixels / RetinaSupport.uiDPIScale);

            return heightInPoints;
        }

        #endregion
    }
}
