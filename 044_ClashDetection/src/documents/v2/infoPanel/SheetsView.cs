/*
 * Drives a sheet info panel with two tabs (a details pane of field views and a versions pane with
 * a revision table) and an image preview of the sheet body. Awake connects the two tab toggles so
 * that any change on either one calls SetTab. SetTab records CurrentTab, sets both toggles and
 * both containers from that one value, and then raises OnTabChanged. The preview loads its texture
 * asynchronously, stamps each load with a counter shared through an array, and releases every
 * texture it replaces or discards. Input reaches the tags field only while that field is active.
 */
using System;
using aux;
using input2;
using ui7;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project;

namespace documents.v2.infoPanel
{
    public class SheetsView : MonoBehaviour, IToggleConsumer
    {
        public enum Tabs
        {
            Details,
            Versions
        }

        [Serializable]
        public struct SheetPreview
        {
            public RectTransform Container;
            public Image Image;
            public GameObject LoadAnimationView;
            public global::DoubleClickButton DoubleClickButton;
            // Held in an array so the copies of this struct that the load callbacks keep see the
            // latest load.
            private int[] loadId;

            public void Refresh(ralveto.Project.Document document)
            {
                // The old sprite's texture is released before the spinner appears, so a stale
                // preview is not shown during the new load.
                Clear();
                LoadAnimationView.SetActive(true);

                // Only the latest load is shown; an earlier one that arrives late is released.
                var ids = loadId ??= new int[1];
                // Example: a first Refresh sets ids[0] to 1 and captures id 1. A second Refresh
                // before that callback arrives sets ids[0] to 2, so the first callback sees 1 != 2
                // and releases its texture.
                int id = ++ids[0];
                // A lambda cannot capture this inside a struct, so it captures a copy instead. The
                // copy shares the same Image, spinner and loadId array references.
                var preview = this;
                ProjectHelperShared.CreateImage(document.Body, true, t =>
                {
                    if (id == ids[0])
                        preview.OnTextureLoaded(t);
                    else if (t != null)
                        t.UnUse();
                });
            }

            public void Clear()
            {
                Unload();
            }

            private void OnTextureLoaded(Texture t)
            {
                // Any sprite still shown is released before it is replaced, so no texture stays in
                // use without an owner.
                Unload();
                LoadAnimationView.SetActive(false);
                // If t is null or not a Texture2D, the spinner is hidden and the preview stays
                // empty.
                var tex = t as Texture2D;
                if (tex != null)
                {
                    Image.overrideSprite = TextureHelper.CreateSprite(tex);
                }
            }

            private void Unload()
            {
                // Unload does nothing when no sprite is set, so calling Clear repeatedly is
                // harmless.
                if (Image.overrideSprite != null)
                {
                    Image.overrideSprite.texture.UnUse();
                    Image.overrideSprite = null;
                }
            }
        }

        public event Action<Tabs> OnTabChanged;
        [field: SerializeField] public Tabs CurrentTab { get; private set; }

        [SerializeField] private ToggleButton7Group toggleGroup;
        [SerializeField] private ToggleButton7 toggleButtonDetails;
        [SerializeField] private ToggleButton7 toggleButtonVersions;
        public GameObject VersionTabButton;

        public SheetPreview SheetsPreview;
        public Button7 CopyAllButton;

        [Header("Details")] public GameObject DetailsContainer;
        public GameObject HasLocalChangesContainer;
        public TextFieldView NumberField;
        public TextFieldView TitleField;
        public TextFieldView RevisionField;
        public TextFieldView IssuesCountField;
        public TagsFieldView TagsField;
        public TextFieldView AuthorField;
        public TextFieldView LastSyncedByField;
        public TextFieldView EvvirelLastSyncedDateField;
        public CdeModifiedDateFieldView ModifiedDateField;
        public TextFieldView PathField;
        public TextFieldView SourceFileNameField;
        public TextFieldView InternalField;
        public SheetDateFieldView SheetDateFieldView;

        [Header("Versions")] public GameObject VersionsContainer;

        public RevisionsStoryTable StoryTable;

        public bool IsActive => gameObject.activeSelf;

        public event Action OnPreviewDocubleClicked;

        private void Awake()
        {
            toggleButtonDetails.OnIsToggledChanged += ToggleDetailsStateChangedHandler;
            toggleButtonVersions.OnIsToggledChanged += ToggleVersionsStateChangedHandler;
            toggleGroup.Toggle(toggleButtonDetails);

            SheetsPreview.DoubleClickButton.onDoubleClick.AddListener(() => OnPreviewDocubleClicked?.Invoke());
        }

        public void SetTab(Tabs tab)
        {
            // Both toggles and both containers are derived from the same tab value, so exactly one
            // container is active. The event fires only after the UI is updated.
            CurrentTab = tab;

            toggleButtonDetails.SetIsToggled(tab == Tabs.Details, true);
            DetailsContainer.SetActive(tab == Tabs.Details);

            toggleButtonVersions.SetIsToggled(tab == Tabs.Versions, true);
            VersionsContainer.SetActive(tab == Tabs.Versions);

            OnTabChanged?.Invoke(tab);
        }

        /// <summary>
        /// TagsField.IsActive is the tag editor's focus flag. Input that arrives while the editor
        /// is not focused is dropped.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            if (TagsField.IsActive)
            {
                TagsField.Consume(inputData);
            }
        }

        public void Fill(Input2Log log)
        {
            log.Add("Sheet view");
        }

        /// <summary>
        /// The toggled value is ignored, so any change on this button selects the Details tab. The
        /// Versions handler below does the same for its tab.
        /// </summary>
        private void ToggleDetailsStateChangedHandler(bool value)
        {
            SetTab(Tabs.Details);
        }

        private void ToggleVersionsStateChangedHandler(bool value)
        {
            SetTab(Tabs.Versions);
        }
    }
}
