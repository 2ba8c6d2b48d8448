/*
 * Draws one segment of a breadcrumb-style trail and reports clicks on it. The presenter creates
 * the view under a parent transform, pushes its element in through Refresh, and turns the view's
 * argument-less click into an OnClick that carries that element. Rendering uses double dispatch:
 * the element's ShowIn calls back the matching Show overload, which sets the icon, the label text
 * and the layout widths for that element kind. The view also answers width queries, so the
 * surrounding layout can measure segments before placing them.
 */
using System;
using aux;
using cde.navhistory;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using Color = UnityEngine.Color;

namespace cde.treetrace {

    public class TreeTraceElementPresenter : ui6.Presenter<TreeTraceElementView> {
        private ITreeTraceElement data;

        public event Action<ITreeTraceElement> OnClick;

        /// <summary>
        /// data is assigned before Create, so RefreshView already has the element if it runs while
        /// the view is being created.
        /// </summary>
        public TreeTraceElementPresenter(ITreeTraceElement data, TreeTraceElementView prefab, Transform prnt) : base(prefab) {
            this.data = data;
            this.Create(prnt);
        }

        /// <summary>
        /// Changes only the view's order within its parent and does nothing when no view exists.
        /// </summary>
        public void SetAsLastSibling() {
            if (IsViewExist) {
                View.transform.SetAsLastSibling();
            }
        }

        protected override void RefreshView() {
            if (IsViewExist) {
                View.Refresh(data);
            }
        }

        protected override void SubscribeForView() {
            if (IsViewExist) {
                View.OnClick += HandleViewClick;
            }
        }

        protected override void UnsubscribeFromView() {
            if (IsViewExist) {
                View.OnClick -= HandleViewClick;
            }
        }

        /// <summary>
        /// Adds the presenter's element to the view's bare click, so listeners learn which segment
        /// was clicked.
        /// </summary>
        private void HandleViewClick() {
            OnClick?.Invoke(data);
        }
    }

    public class TreeTraceElementView : ui6.BaseView5, ITreeTraceElementView,
    IElementsWidthChecker, IPointerClickHandler {

        /// <summary>
        /// Checked in LogStatisticsIfRequired; a click statistic is recorded only when this is
        /// Home.
        /// </summary>
        [SerializeField]
        private TreeTraceElementType SupportedElementType;

        [SerializeField]
        private Image iconImage;

        [SerializeField]
        private ZText label;

        [SerializeField]
        private GameObject loadingAnimHolder;

        [SerializeField]
        private ui5.RawImageAnimation loadingAnim;

        [SerializeField]
        private ui6.styles.ToggleStyleController6 styleController;

        public event Action OnClick;

        [Header("Layout (controlled from code)")]
        [SerializeField] private LayoutElement textLayoutElement;
        /// <summary>
        /// Width of the icon area, and also the whole width reported for an empty title.
        /// </summary>
        [SerializeField] private float baseWidth;
        /// <summary>
        /// Gap added between icon and text in GetPreferredWidth.
        /// </summary>
        [SerializeField] private float textSpacing;
        /// <summary>
        /// Caps the label's minimum width, while the preferred width can exceed it.
        /// </summary>
        [SerializeField] private float maxWidth;
        [SerializeField] private float minimalTextWidth;

        /// <summary>
        /// A null sprite hides the icon rather than showing an empty image; the colour is left
        /// unchanged in that case.
        /// </summary>
        private void ConfigIcon(Sprite sprite, Color color) {
            if (sprite == null) {
                iconImage.gameObject.SetActive(false);
                return;
            }
            iconImage.gameObject.SetActive(true);
            iconImage.sprite = sprite;
            iconImage.color = color;
        }

        public override void BeforeRelease() {
            styleController?.ResetBeforeRelease();
            base.BeforeRelease();
        }

        /// <summary>
        /// The minimum width is capped at maxWidth while the preferred width is the full text
        /// width, so a long title can shrink down to the cap. For example, text width 300 with max
        /// 200 gives min 200 and preferred 300, and a collapsed element gets 0 for both.
        /// </summary>
        private void ConfigCollapsableLabel(CollapsableElement element) {
            label.text = element.Title;
            float textWidth = GetTextWidth(element);
            textLayoutElement.minWidth = Mathf.Min(textWidth, maxWidth);
            textLayoutElement.preferredWidth = textWidth;
        }

        /// <summary>
        /// Sized like collapsable labels, but always measured from the title, with no collapsed or
        /// fixed-width case.
        /// </summary>
        private void ConfigFileLabel(ElementWithTitle element) {
            label.text = element.Title;
            float textWidth = GetTextPreferredWidth(element.Title);
            textLayoutElement.minWidth = Mathf.Min(textWidth, maxWidth);
            textLayoutElement.preferredWidth = textWidth;
        }

        /// <summary>
        /// The element chooses the Show overload by calling back into this view.
        /// </summary>
        public void Refresh(ITreeTraceElement element) {
            element.ShowIn(this);
        }

        /// <summary>
        /// Collapsed takes precedence over FixWidth, and FixWidth over measuring the title.
        /// </summary>
        private float GetTextWidth(CollapsableElement element) {
            if (element.Collapsed) {
                return 0;
            }
            if (element.FixWidth.HasValue) {
                return element.FixWidth.Value;
            }
            return GetTextPreferredWidth(element.Title);
        }

        private void CheckSourceElementIsCorrect(ITreeTraceElement element) {

        }

        private void LogStatisticsIfRequired() {
            if (SupportedElementType == TreeTraceElementType.Home) {
                Statistics.AddStat(StatActionType.BreadCrumbHome);
            }
        }

        public float GetTextPreferredWidth(string text) {
            return label.GetPreferredWidth(text);
        }

        public float ElementIconWidth => baseWidth;

        public float PaddingBetweenIconAndText => textSpacing;

        public float MinimalTextWidth => minimalTextWidth;

        /// <summary>
        /// Example: text measuring 80 with spacing 6 and base 24 gives 110, while a null or empty
        /// text gives just 24.
        /// </summary>
        public float GetPreferredWidth(string text) {
            if (string.IsNullOrEmpty(text)) {
                return baseWidth;
            }
            return GetTextPreferredWidth(text) + textSpacing + baseWidth;
        }

        void ITreeTraceElementView.Show(HomeElement element) {
            CheckSourceElementIsCorrect(element);
        }

        /// <summary>
        /// The label shows the titles of the elements this segment stands for; no icon or width is
        /// set here.
        /// </summary>
        void ITreeTraceElementView.Show(MultiDotTruncationElement element) {
            CheckSourceElementIsCorrect(element);
            label.text = element.GetElementsTitlesBehind();
        }

        void ITreeTraceElementView.Show(AsiteRootElement element) {
            CheckSourceElementIsCorrect(element);
            // Root entries use a fixed service icon tinted white, while file and folder entries
            // get their icons resolved from the extension.
            ConfigIcon(TextureHelper.CreateSprite(Singleton<SerializedDataHolder>.Instance.asiteIcon24), Color.white);
            ConfigCollapsableLabel(element);
        }

        void ITreeTraceElementView.Show(AsiteFileElement element) {
            CheckSourceElementIsCorrect(element);
            ResolveAndConfigIcon(element);
            ConfigFileLabel(element);
        }

        void ITreeTraceElementView.Show(BoxRootElement element) {
            CheckSourceElementIsCorrect(element);
            ConfigIcon(TextureHelper.CreateSprite(Singleton<SerializedDataHolder>.Instance.boxIcon24), Color.white);
            ConfigCollapsableLabel(element);
        }

        void ITreeTraceElementView.Show(ProcoreRootElement element) {
            CheckSourceElementIsCorrect(element);
            ConfigIcon(TextureHelper.CreateSprite(Singleton<SerializedDataHolder>.Instance.procoreIcon24), Color.white);
            ConfigCollapsableLabel(element);
        }

        void ITreeTraceElementView.Show(ForgeRootElement forgeRootElement) {
            CheckSourceElementIsCorrect(forgeRootElement);
            ConfigIcon(TextureHelper.CreateSprite(Singleton<SerializedDataHolder>.Instance.forgeIcon24), Color.white);
            ConfigCollapsableLabel(forgeRootElement);
        }

        /// <summary>
        /// Unlike the other roots, it uses file-label sizing, so it never collapses or takes a
        /// fixed width.
        /// </summary>
        void ITreeTraceElementView.Show(SharepointRootElement spRootElemnt) {
            CheckSourceElementIsCorrect(spRootElemnt);
            ConfigIcon(TextureHelper.CreateSprite(Singleton<SerializedDataHolder>.Instance.sharepointIcon24), Color.white);
            ConfigFileLabel(spRootElemnt);
        }

        void ITreeTraceElementView.Show(BoxFileElement element) {
            CheckSourceElementIsCorrect(element);
            ResolveAndConfigIcon(element);
            ConfigFileLabel(element);
        }

        void ITreeTraceElementView.Show(ProcoreFileElement element) {
            CheckSourceElementIsCorrect(element);
            ResolveAndConfigIcon(element);
            ConfigFileLabel(element);
        }

        void ITreeTraceElementView.Show(ForgeFileElement forgeFileElement) {
            CheckSourceElementIsCorrect(forgeFileElement);
            ResolveAndConfigIcon(forgeFileElement);
            ConfigFileLabel(forgeFileElement);
        }

        void ITreeTraceElementView.Show(SharepointFolderElement spFolderElemnt) {
            CheckSourceElementIsCorrect(spFolderElemnt);
            ResolveAndConfigIcon(spFolderElemnt);
            ConfigFileLabel(spFolderElemnt);
        }

        void ITreeTraceElementView.Show(SharepointFileElement spFileElemnt) {
            CheckSourceElementIsCorrect(spFileElemnt);
            ResolveAndConfigIcon(spFileElemnt);
            ConfigFileLabel(spFileElemnt);
        }

        void ITreeTraceElementView.Show(CollapsableElement element) {
            CheckSourceElementIsCorrect(element);
            ConfigCollapsableLabel(element);
        }

        /// <summary>
        /// Shows and plays the loading animation without setting a label or icon.
        /// </summary>
        void ITreeTraceElementView.Show(LoadingIndicatorElement element) {
            CheckSourceElementIsCorrect(element);
            loadingAnimHolder.SetActive(true);
            loadingAnim.Play();
        }

        void ITreeTraceElementView.Show(ErrorLoadingIndicatorElement element) {
            CheckSourceElementIsCorrect(element);
        }

        /// <summary>
        /// The statistic is logged before OnClick listeners run.
        /// </summary>
        void IPointerClickHandler.OnPointerClick(PointerEventData eventData) {
            LogStatisticsIfRequired();
            OnClick?.Invoke();
        }

        /// <summary>
        /// The extension is the text after the last dot: "plan.v2.pdf" gives "pdf", while "notes."
        /// and "README" give an empty extension. A null title is treated as empty.
        /// </summary>
        private void ResolveAndConfigIcon(ElementWithTitle element) {
            string title = element.Title ?? string.Empty;
            string extension = string.Empty;
            var extensionIndex = title.LastIndexOf('.');
            if (extensionIndex >= 0 && title.Length > extensionIndex + 1) {
                extension = title.Substring(extensionIndex + 1);
            }
            // Looks up the icon and its colour for that extension at the 48x48 resolution.
            FullFileColorData data = SerializedDataHolder.GetFullFileColorData(extension,
                SerializedDataHolder.IconResolutions.icon48_x_48);
            ConfigIcon(TextureHelper.CreateSprite(data.icon), data.iconColor);
        }
    }
}
