/*
 * Lets the user enter one date, either relative (an offset from now) or absolute (a calendar
 * date), with a toggle that switches between the two tabs. Value reads from whichever tab is
 * visible. Relative edits and toggle clicks raise OnValueChanged. The absolute tab only asks for a
 * calendar, and its date arrives later through RefreshFromData. Loading data sets the toggle to
 * match the data's kind before filling that tab.
 */
using Date;
using Date.Filter;
using UnityEngine;

namespace ui6.Date.Filter
{
    public class DateDataPicker : MonoBehaviour
    {
        [SerializeField]
        private RectTransform container;

        [SerializeField]
        private ToggleButton6 relativeToggle;

        [SerializeField]
        private RelativeDateDataPickerTab relativeTab;
        [SerializeField]
        private AbsoluteDateDataPickerTab absoluteTab;

        public event System.Action OnOpenCalendarRequested;
        public event System.Action OnValueChanged;

        public float Height => container.rect.height;
        public bool Visible => container.gameObject.activeSelf;
        /// <summary>
        /// Only the tab matching the toggle counts, so a value left in the hidden tab is ignored.
        /// </summary>
        public IDateData Value => relativeToggle.IsOn.Value
            ? relativeTab.Value
            : absoluteTab.Value;

        private void Awake()
        {
            relativeTab.OnValueChanged += RelativeTab_OnValueChanged;
            absoluteTab.OnOpenCalendarRequested += AbsoluteTab_OnOpenCalendarRequested;

            relativeToggle.OnClick.AddListener(RelativeToggle_OnClick);
        }

        public void SetDefaultRelativeIsPositive(bool isRelativePositiveByDefault)
        {
            relativeTab.SetDefaultPositive(isRelativePositiveByDefault);
        }

        public void Show()
        {
            container.gameObject.SetActive(true);
        }
        public void Hide()
        {
            container.gameObject.SetActive(false);
        }

        /// <summary>
        /// A missing rule date resets the picker instead of leaving stale input.
        /// </summary>
        public void RefreshFromData(RuleDate? data)
        {
            if (!data.HasValue)
            {
                Clear();
                return;
            }

            RefreshFromData(data.Value.Origin);
        }

        /// <summary>
        /// Data of neither known kind, including null, leaves the picker unchanged.
        /// </summary>
        public void RefreshFromData(IDateData data)
        {
            if (data is DerivativeDateData derivativeDateData)
            {
                Refresh(derivativeDateData);
            }
            else if (data is AbsoluteDateData absoluteDateData)
            {
                Refresh(absoluteDateData);
            }
        }

        /// <summary>
        /// The mode is switched before the tab is filled, so the filled tab is the visible one.
        /// </summary>
        private void Refresh(AbsoluteDateData data)
        {
            relativeToggle.SetState(false);
            RefreshTabsVisibility();

            absoluteTab.RefreshFromData(data);
        }

        private void Refresh(DerivativeDateData data)
        {
            relativeToggle.SetState(true);
            RefreshTabsVisibility();

            relativeTab.RefreshFromData(data);
        }

        /// <summary>
        /// Resets to relative mode with both tabs empty, so Value becomes null.
        /// </summary>
        public void Clear()
        {
            relativeToggle.SetState(true);
            RefreshTabsVisibility();

            relativeTab.Clear();
            absoluteTab.Clear();
        }

        /// <summary>
        /// Switching mode changes which tab Value reads, so listeners are told even though neither
        /// tab changed.
        /// </summary>
        private void RelativeToggle_OnClick()
        {
            relativeToggle.SetState(!relativeToggle.IsOn.Value);
            RefreshTabsVisibility();

            DispatchValueChanged();
        }

        private void RefreshTabsVisibility()
        {
            if(relativeToggle.IsOn.Value)
            {
                relativeTab.Show();
                absoluteTab.Hide();
            }
            else
            {
                relativeTab.Hide();
                absoluteTab.Show();
            }
        }

        private void RelativeTab_OnValueChanged()
        {
            DispatchValueChanged();
        }

        private void AbsoluteTab_OnOpenCalendarRequested()
        {
            OnOpenCalendarRequested?.Invoke();
        }

        private void DispatchValueChanged()
        {
            OnValueChanged?.Invoke();
        }
    }
}
