/*
 * Unity view that draws the breadcrumb from the current path builder inside widthRect. Each
 * Refresh releases the previous presenters and separators and asks the builder for a fresh
 * PathBuilderElements. It fits that into the width left after reserving room for the selected
 * element. It then spawns one pooled view and separator per entry in order, with the selected
 * element at the end. Refresh runs on enable, on size change, on the builder's OnRefresh, and when
 * the builder or selection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace cde.treetrace
{
    public class TreeTrace : MonoBehaviour, ITreeTraceView
    {
        public event Action<ITreeTraceElement> OnElementClick;

        [SerializeField] RectTransform widthRect;
        [SerializeField] RectTransform elementsParent;
        [SerializeField] float widthRectHorizontalOffsets;
        [Header("Prefabs")]
        [SerializeField] TreeTraceElementView elementPrefab;
        [SerializeField] TreeTraceElementView homeElementPrefab;
        [SerializeField] TreeTraceElementView multidotElementPrefab;
        [SerializeField] TreeTraceElementView folderElementPrefab;
        [SerializeField] TreeTraceElementView cdeShortcutElementPrefab;
        [SerializeField] TreeTraceElementView loadingElementPrefab;
        [SerializeField] RectTransform delimiterPrefab;
        [SerializeField] RectTransform errorDelimiterPrefab;

        /// <summary>
        /// All widths, whatever the element type, are measured with the file element prefab.
        /// </summary>
        IElementsWidthChecker elementsWidthChecker => elementPrefab;
        /// <summary>
        /// Read from the normal separator prefab; layout uses this width whether a normal or an
        /// error separator is drawn.
        /// </summary>
        float delimeterWidth;

        ITreeTracePathBuilder pathBuilder;
        List<TreeTraceElementPresenter> presenters = new List<TreeTraceElementPresenter>();
        List<RectTransform> delimeters = new List<RectTransform>();
        /// <summary>
        /// Drawn after the path and never truncated, since CalculateTargetWidth reserves its full
        /// width. It is cleared whenever the builder changes.
        /// </summary>
        ElementWithTitle selectedElement;

        /// <summary>
        /// Parent canvas, looked up on first use and cached; Refresh skips all work while it is
        /// inactive.
        /// </summary>
        Canvas _canvas;
        Canvas canvas
        {
            get
            {
                if (_canvas == null)
                {
                    _canvas = GetComponentInParent<Canvas>();
                }
                return _canvas;
            }
        }

        /// <summary>
        /// Creates a pool for each prefab that Refresh later spawns from, and records the separator
        /// width used in layout.
        /// </summary>
        private void Start()
        {
            elementPrefab.GAME_OBJ.CreatePool();
            homeElementPrefab.GAME_OBJ.CreatePool();
            multidotElementPrefab.GAME_OBJ.CreatePool();
            folderElementPrefab.GAME_OBJ.CreatePool();
            cdeShortcutElementPrefab.GAME_OBJ.CreatePool();
            loadingElementPrefab.GAME_OBJ.CreatePool();
            delimiterPrefab.CreatePool();
            errorDelimiterPrefab.CreatePool();

            delimeterWidth = delimiterPrefab.rect.width;
        }
        private void OnEnable()
        {
            Refresh();
        }

        void OnRectTransformDimensionsChange()
        {
            Refresh();
        }
        /// <summary>
        /// Setting the same builder again does nothing. The old builder is unsubscribed and
        /// disposed before it is replaced, and the selection is cleared, so a selection has to be
        /// set after the builder. A null builder triggers no refresh here.
        /// </summary>
        private void SetPathBuilder(ITreeTracePathBuilder newBuilder)
        {
            if (pathBuilder == newBuilder) return;
            if (pathBuilder != null)
            {
                pathBuilder.OnRefresh -= Refresh;
                pathBuilder.Dispose();
            }

            pathBuilder = newBuilder;
            selectedElement = null;

            if (newBuilder != null)
            {
                newBuilder.OnRefresh += Refresh;
                Refresh();
            }
        }
        /// <summary>
        /// Width left for the path alone: the rect minus its offsets, minus, when something is
        /// selected, the separator, icon, padding and title text that element will take. Example:
        /// rect 500, offsets 20, separator 10, icon 24, padding 8 and title 120 leave 318.
        /// </summary>
        float CalculateTargetWidth()
        {
            float tWidth = widthRect.rect.width;

            tWidth -= widthRectHorizontalOffsets;
            if (selectedElement != null)
            {
                tWidth -= delimeterWidth;
                tWidth -= elementsWidthChecker.ElementIconWidth;
                tWidth -= elementsWidthChecker.PaddingBetweenIconAndText;
                tWidth -= elementsWidthChecker.GetTextPreferredWidth(selectedElement.Title);
            }

            return tWidth;
        }

        /// <summary>
        /// Rebuilds from scratch each time. Every new view and separator is moved to the end of
        /// elementsParent, so the child order matches the list order.
        /// </summary>
        void Refresh()
        {
            if (!canvas.isActiveAndEnabled)
            {
                return;
            }

            presenters?.ForEach(x => x.Release());
            presenters?.Clear();
            delimeters?.ForEach(x => x.Recycle());
            delimeters?.Clear();
            if (pathBuilder == null)
            {
                return;
            }
            // The PathBuilderElements instance is disposed when this block ends, after its result
            // has been read.
            using (var elements = pathBuilder.GetElements())
            {
                var result = elements.RecalculateWithConfiguration(new PathBuilderElements.PathBuilderConfiguration(CalculateTargetWidth(), delimeterWidth, elementsWidthChecker, elementsWidthChecker.MinimalTextWidth));
                var elementsWithDelimeters = result.GetElementsWithDelimeters();
                foreach (var item in elementsWithDelimeters)
                {
                    TreeTraceElementView view = null;
                    switch (item.Element.ElementType)
                    {
                        case TreeTraceElementType.Home:
                            view = homeElementPrefab;
                            break;
                        case TreeTraceElementType.CdeShortcut:
                            view = cdeShortcutElementPrefab;
                            break;
                        case TreeTraceElementType.MultiDot:
                            view = multidotElementPrefab;
                            break;
                        case TreeTraceElementType.Folder:
                            view = folderElementPrefab;
                            break;
                        case TreeTraceElementType.File:
                            view = elementPrefab;
                            break;
                        // No view is spawned for error entries; their separator is still handled
                        // below.
                        case TreeTraceElementType.Error:
                            view = null; //Error Prefab
                            break;
                        case TreeTraceElementType.Loading:
                            view = loadingElementPrefab;
                            break;
                        default:
                            Debug.LogError($"Exception: Implement TreeTrace element prefab for : {item.Element.ElementType.GetType()} with value = {item.Element.ElementType}");
                            break;
                    }

                    if (view != null)
                    {
                        var presenter = new TreeTraceElementPresenter(item.Element, view, elementsParent);
                        // Adds the event's handlers as they are right now. Handlers added to
                        // OnElementClick later reach these presenters only after the next Refresh.
                        presenter.OnClick += OnElementClick;
                        AddToPresentersAndSetAsLastSibling(presenter);
                    }

                    RectTransform delimeter = null;
                    switch (item.Delimeter)
                    {
                        case PathBuilderElements.PathBuilderResult.DelimeterType.ErrorDelimeter:
                            delimeter = errorDelimiterPrefab.Spawn(elementsParent);
                            break;
                        case PathBuilderElements.PathBuilderResult.DelimeterType.NormalDelimeter:
                            delimeter = delimiterPrefab.Spawn(elementsParent);
                            break;
                        case PathBuilderElements.PathBuilderResult.DelimeterType.None:
                            break;
                    }

                    if (delimeter != null)
                    {
                        AddToDelimetersAndSetAsLastSibling(delimeter);
                    }
                }

                // A normal separator goes before the selected element only when the path has
                // entries. This presenter is given no click forwarding.
                if (selectedElement != null)
                {
                    if (elementsWithDelimeters.Any())
                    {
                        var delimeter = delimiterPrefab.Spawn(elementsParent);
                        AddToDelimetersAndSetAsLastSibling(delimeter);
                    }

                    TreeTraceElementView view = null;
                    if (selectedElement.ElementType == TreeTraceElementType.File)
                    {
                        view = elementPrefab;
                    }
                    else if (selectedElement.ElementType == TreeTraceElementType.Folder)
                    {
                        view = folderElementPrefab;
                    }
                    else
                    {
                        Debug.LogError($"Exception: Implement TreeTrace selected prefab for : {selectedElement.ElementType.GetType()} with value = {selectedElement.ElementType}");
                    }
                    var presenter = new TreeTraceElementPresenter(selectedElement, view, elementsParent);
                    AddToPresentersAndSetAsLastSibling(presenter);
                }
            }
        }

        void AddToPresentersAndSetAsLastSibling(TreeTraceElementPresenter presenter)
        {
            presenters.Add(presenter);
            presenter.SetAsLastSibling();
        }

        void AddToDelimetersAndSetAsLastSibling(RectTransform delimeter)
        {
            delimeters.Add(delimeter);
            delimeter.SetAsLastSibling();
        }

        #region ITreeTraceView

        /// <summary>
        /// Disposes the current builder and clears the selection; SetSelectedElement refreshes as
        /// well, while SetPathBuilder(null) does not.
        /// </summary>
        public void Clear()
        {
            SetPathBuilder(null);
            SetSelectedElement(null);
            Refresh();
        }

        /// <summary>
        /// Goes through the same handler Unity calls when the rect size changes.
        /// </summary>
        public void HandleAvailableWidthChanged()
        {
            OnRectTransformDimensionsChange();
        }

        public void SetSelectedElement(ElementWithTitle element)
        {
            selectedElement = element;
            Refresh();
        }

        public void RefreshPathBuilder(ITreeTracePathBuilder newBuilder)
        {
            SetPathBuilder(newBuilder);
        }

        #endregion
    }
}
