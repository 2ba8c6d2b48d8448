/*
 * A collapsible filter panel that exposes its serialized search, FTS, filter list and editor
 * controls, and toggles its content when the expand box is clicked. Init sets the starting state;
 * after that each click flips it, and SetIsExpanded updates the flag, icon and content together.
 * Consume and Fill forward input only to the two editor dropdowns and the FTS container that
 * report IsActive, in a fixed order. Since each check is independent, more than one of them can
 * receive the same input.
 */
using System;
using documents.v2.filtering;
using input2;
using ui7;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2
{
    public class SheetFilterPanelView : MonoBehaviour, IConsumer
    {
        [field: SerializeField] public Button ButtonReset { get; private set; }

        [field: SerializeField] public SimpleFilterViewImpl7 SearchField { get; private set; }
        [field: SerializeField] public FTSContainer FtsContainer { get; private set; }
        [field: SerializeField] public FiltersViewComponent FiltersView { get; private set; }
        [field: SerializeField] public Button ButtonAddFilterPrefab { get; private set; }
        [field: SerializeField] public SimpleFilterEditorDropdown SimpleFilterEditorDropdown { get; private set; }
        [field: SerializeField] public YesNoFilterEditorDropdown YesNoEditorDropdown { get; private set; }

        [SerializeField] private ExpandBox expandBox;
        [SerializeField] private GameObject content;

        private bool isExpanded;


        private void Awake()
        {
            // Registered once in Awake; before Init runs, isExpanded is false, so a first click
            // expands the panel.
            expandBox.OnClicked.AddListener(() =>
            {
                SetIsExpanded(!isExpanded);
            });
        }

        public void Init(bool isExpanded)
        {
            SetIsExpanded(isExpanded);
        }

        /// <summary>
        /// Keeps the flag, icon sprite and content visibility in step; setting any one of them
        /// alone would make the next toggle go the wrong way or show the wrong icon.
        /// </summary>
        private void SetIsExpanded(bool value)
        {
            isExpanded = value;
            expandBox.SetState(value);
            content.SetActive(value);
        }

        public void Consume(IReusableData inputData)
        {
            if (SimpleFilterEditorDropdown.IsActive)
            {
                SimpleFilterEditorDropdown.Consume(inputData);
            }
            if (YesNoEditorDropdown.IsActive)
            {
                YesNoEditorDropdown.Consume(inputData);
            }
            if (FtsContainer.IsActive)
            {
                FtsContainer.Consume(inputData);
            }
        }

        public void Fill(Input2Log log)
        {
            if (SimpleFilterEditorDropdown.IsActive)
            {
                SimpleFilterEditorDropdown.Fill(log);
            }
            if (YesNoEditorDropdown.IsActive)
            {
                YesNoEditorDropdown.Fill(log);
            }
            if (FtsContainer.IsActive)
            {
                FtsContainer.Fill(log);
            }
        }
    }

    /// <summary>
    /// Serializable so its button, icon and sprites are assigned in the inspector as part of the
    /// panel; it only reads and writes those references and keeps no state of its own.
    /// </summary>
    [Serializable]
    internal struct ExpandBox
    {
        [SerializeField] private Button clickArea;
        [SerializeField] private Image icon;
        [SerializeField] private Sprite expandedSpr, collapsedSpr;

        public Button.ButtonClickedEvent OnClicked => clickArea.onClick;

        public void SetState(bool isExpanded)
        {
            icon.sprite = isExpanded ? expandedSpr : collapsedSpr;
        }
    }
}
