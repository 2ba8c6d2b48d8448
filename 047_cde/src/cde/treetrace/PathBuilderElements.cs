/*
 * Fits a breadcrumb path of home, loading, root shortcut, multi-dot and folder elements into a
 * given width by compressing it in stages. RecalculateWithConfiguration stores the configuration
 * and resets the FixWidth and Collapsed state of the root and source folders. It then applies ever
 * stronger reductions, re-measuring with CalcElementsWidth after each, and stops at the first that
 * fits. The reductions change the shared element objects and the visibleFolders list, so the
 * returned PathBuilderResult shows the state the last step tried left behind.
 * GetElementsWithDelimeters then turns that state into an ordered list saying which separator
 * follows each element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using amazon.lib.CDE;
using UnityEngine;

namespace cde.treetrace
{
    public class PathBuilderElements : IDisposable
    {
        /// <summary>
        /// Records which elements are shown after the layout pass. Success is false when even the
        /// fully collapsed path is wider than the available width. VisibleFolders is the builder's
        /// own linked list, not a copy, so its contents change if the builder recalculates before
        /// GetElementsWithDelimeters is called.
        /// </summary>
        public class PathBuilderResult
        {
            HomeElement HomeElement { get; set; }
            ErrorLoadingIndicatorElement ErrorLoading { get; set; }
            LoadingIndicatorElement LoadingIndicator { get; set; }
            CollapsableElement CdeRoot { get; set; }
            MultiDotTruncationElement MultiDot { get; set; }
            IEnumerable<CollapsableElement> VisibleFolders { get; set; }
            public bool Success { get; private set; }

            public PathBuilderResult(HomeElement homeElement, ErrorLoadingIndicatorElement error, LoadingIndicatorElement loadingIndicator, CollapsableElement cdeRoot, MultiDotTruncationElement multiDot, IEnumerable<CollapsableElement> visibleFolders, bool success)
            {
                HomeElement = homeElement;
                ErrorLoading = error;
                LoadingIndicator = loadingIndicator;
                CdeRoot = cdeRoot;
                MultiDot = multiDot;
                VisibleFolders = visibleFolders;
                Success = success;
            }

            /// <summary>
            /// Emits elements in display order: home, loading, root, multi-dot, then folders. Every
            /// element gets a normal separator except home, which gets the error separator when an
            /// error element is present. Example: home, root and two folders give Normal, Normal,
            /// Normal, then None once the last entry is reset below. With no elements the list is
            /// empty.
            /// </summary>
            public List<ElementWithDelimeter> GetElementsWithDelimeters()
            {
                var result = new List<ElementWithDelimeter>();
                if (HomeElement != null)
                {
                    result.Add(new ElementWithDelimeter(HomeElement, ErrorLoading != null ? DelimeterType.ErrorDelimeter : DelimeterType.NormalDelimeter));
                }
                if (LoadingIndicator != null)
                {
                    result.Add(new ElementWithDelimeter(LoadingIndicator, DelimeterType.NormalDelimeter));
                }
                if (CdeRoot != null)
                {
                    result.Add(new ElementWithDelimeter(CdeRoot, DelimeterType.NormalDelimeter));
                }
                if (MultiDot != null)
                {
                    result.Add(new ElementWithDelimeter(MultiDot, DelimeterType.NormalDelimeter));
                }

                if (VisibleFolders != null && VisibleFolders.Any())
                {
                    result.AddRange(VisibleFolders.Select(x => new ElementWithDelimeter(x, DelimeterType.NormalDelimeter)));
                }

                // Only the last entry is overwritten, so no separator trails the path, and a lone
                // home element with an error also ends up with None.
                if (result.Any())
                {
                    result.Last().Delimeter = DelimeterType.None;
                }

                return result;
            }
            /// <summary>
            /// None means nothing is drawn after the element; TreeTrace maps ErrorDelimeter and
            /// NormalDelimeter to two separate separator prefabs.
            /// </summary>
            public enum DelimeterType
            {
                None = 0,
                ErrorDelimeter = 1,
                NormalDelimeter = 2,
            }

            /// <summary>
            /// Pairs an element with the separator drawn after it. Delimeter is a writable field so
            /// the last entry can be changed after the list is built.
            /// </summary>
            public class ElementWithDelimeter
            {
                public ITreeTraceElement Element;
                public DelimeterType Delimeter;

                public ElementWithDelimeter(ITreeTraceElement element, DelimeterType delimeter)
                {
                    Element = element;
                    Delimeter = delimeter;
                }
            }
        }
        /// <summary>
        /// Inputs for one layout pass, in the same units as the width checker's measurements.
        /// minimalFolderText is the threshold at or below which a shrunk text is collapsed to its
        /// icon instead of being shown truncated. It applies to the root shortcut as well as to
        /// folders.
        /// </summary>
        public class PathBuilderConfiguration
        {
            public float availableWidth { get; private set; }
            public float delimeterWidth { get; private set; }
            public IElementsWidthChecker elementsWidthChecker { get; private set; }
            public float minimalFolderText { get; private set; }

            public PathBuilderConfiguration(float availableWidth, float delimeterWidth, IElementsWidthChecker elementsWidthChecker, float minimalFolderText)
            {
                this.availableWidth = availableWidth;
                this.delimeterWidth = delimeterWidth;
                this.elementsWidthChecker = elementsWidthChecker;
                this.minimalFolderText = minimalFolderText;
            }
        }

        /// <summary>
        /// Set on each RecalculateWithConfiguration call; every measuring helper reads it, so none
        /// of them may run before the first call.
        /// </summary>
        PathBuilderConfiguration configuration;
        HomeElement homeElement;

        LoadingIndicatorElement loadingIndicator;
        ErrorLoadingIndicatorElement error;
        /// <summary>
        /// Shared with the caller: the layout steps set its Collapsed and FixWidth directly on this
        /// object.
        /// </summary>
        CollapsableElement cdeRoot;
        
        /// <summary>
        /// Created only by TryMultipointFolders and dropped again at the start of every pass, so a
        /// path that fits without truncation has no multi-dot element.
        /// </summary>
        MultiDotTruncationElement multiDotTruncationElement;
        /// <summary>
        /// Full folder path in display order; the layout steps never remove entries from it.
        /// </summary>
        List<CollapsableElement> sourceFolders = new List<CollapsableElement>();
        /// <summary>
        /// Working copy of sourceFolders, refilled at the start of each pass; TryMultipointFolders
        /// removes entries from its front.
        /// </summary>
        LinkedList<CollapsableElement> visibleFolders = new LinkedList<CollapsableElement>();

        public PathBuilderElements(HomeElement homeElement, BoxRootElement shortcutElement)
        {
            this.homeElement = homeElement;
            cdeRoot = shortcutElement;
        }

        public PathBuilderElements(HomeElement homeElement, ProcoreRootElement shortcutElement)
        {
            this.homeElement = homeElement;
            cdeRoot = shortcutElement;
        }

        public PathBuilderElements(HomeElement homeElement, LoadingIndicatorElement loadingIndicator)
        {
            this.homeElement = homeElement;
            this.loadingIndicator = loadingIndicator;
        }

        public PathBuilderElements(HomeElement homeElement, BoxRootElement shortcutElement, List<BoxFolderElement> folderElements) : this(homeElement, shortcutElement)
        {
            sourceFolders.AddRange(folderElements);
        }

        public PathBuilderElements(HomeElement homeElement, ProcoreRootElement shortcutElement, LoadingIndicatorElement loadingIndicator, ErrorLoadingIndicatorElement errorLoadingIndicatorElement, LinkedList<ProcoreFolderElement> visibleFolderElements) : this(homeElement, shortcutElement)
        {
            this.loadingIndicator = loadingIndicator;
            this.error = errorLoadingIndicatorElement;
            sourceFolders.AddRange(visibleFolderElements);
        }

        /// <summary>
        /// Chains to the home and loading constructor, then copies the folder list, so later
        /// changes to the caller's list do not reach this instance.
        /// </summary>
        public PathBuilderElements(HomeElement home, CollapsableElement cdeRoot, LoadingIndicatorElement loading, ErrorLoadingIndicatorElement error, List<CollapsableElement> folders) : this(home, loading)
        {
            this.cdeRoot = cdeRoot;
            this.error = error;
            sourceFolders.AddRange(folders);
        }

        /// <summary>
        /// Each call starts a fresh pass with the given configuration. State from an earlier call
        /// is reset first, so calls with different widths do not compound.
        /// </summary>
        public PathBuilderResult RecalculateWithConfiguration(PathBuilderConfiguration pathBuilderConfiguration)
        {
            configuration = pathBuilderConfiguration;
            var result = RecalculateWidthsAndGetResult();
            // Passes the current fields, so the result contains a multi-dot only if the truncation
            // step ran during this pass.
            return new PathBuilderResult(homeElement, error, loadingIndicator, cdeRoot, multiDotTruncationElement, visibleFolders, result);
        }

        /// <summary>
        /// Reduction ladder in which each step builds on the state the earlier steps left. The
        /// steps are: shrink inner folder texts by a common factor, collapse them to icons, fold
        /// leading folders into the multi-dot, shrink the root text, collapse it, shrink the last
        /// folder text, then collapse the last folder too. Returning false keeps that final, most
        /// compressed state.
        /// </summary>
        bool RecalculateWidthsAndGetResult()
        {
            var availableWidth = configuration.availableWidth;
            PrepareForCalculations();
            if (CalcElementsWidth() <= availableWidth)
            {
                return true;
            }

            TryReduceFoldersText();
            if (CalcElementsWidth() <= availableWidth)
            {
                return true;
            }

            // Keeps the last folder's text and hides the others. This overrides any FixWidth set
            // by the step before, because collapsed elements measure zero text.
            CollapseFoldersText(collapse: true, collapseLast: false);
            if (CalcElementsWidth() <= availableWidth)
            {
                return true;
            }

            // Runs with the inner folders already collapsed, so each removal saves one icon and
            // one separator.
            TryMultipointFolders();
            if (CalcElementsWidth() <= availableWidth)
            {
                return true;
            }

            TryReduceCdeShortcutText();
            if (CalcElementsWidth() <= availableWidth)
            {
                return true;
            }

            // Still needed after TryReduceCdeShortcutText, which leaves the root expanded when no
            // room is left for its text.
            CollapseCdeShortcut(true);
            if (CalcElementsWidth() <= availableWidth)
            {
                return true;
            }

            TryReduceLastFolder();
            if (CalcElementsWidth() <= availableWidth)
            {
                return true;
            }

            // Last resort: every visible folder shows only its icon.
            CollapseFoldersText(collapse: true, collapseLast: true);
            if (CalcElementsWidth() <= availableWidth)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Undoes every change of the previous pass. It refills visibleFolders, drops the
        /// multi-dot, and clears FixWidth and Collapsed on the root and on every source folder,
        /// including folders the multi-dot had removed.
        /// </summary>
        void PrepareForCalculations()
        {
            FillVisibleFolders();
            if (cdeRoot != null)
            {
                cdeRoot.FixWidth = null;
                cdeRoot.Collapsed = false;
            }
            if (multiDotTruncationElement != null)
            {
                multiDotTruncationElement = null;
            }
            foreach (var visible in sourceFolders)
            {
                visible.FixWidth = null;
                visible.Collapsed = false;
            }
        }

        /// <summary>
        /// Gives the last folder whatever width remains after measuring everything else, with inner
        /// folders still collapsed. Example: availableWidth 300 with 220 used by the rest gives
        /// restWidth 80; with padding 8, FixWidth becomes 72, which measures back as 80 and fills
        /// the width exactly. At or below minimalFolderText the folder is collapsed instead. With
        /// no room left it is unchanged for the next step.
        /// </summary>
        void TryReduceLastFolder()
        {
            if (visibleFolders.Last != null)
            {
                // Collapses the last folder for a moment to measure the rest without its text,
                // then restores the state where only inner folders are collapsed.
                CollapseFoldersText(true, true);
                var elementsWithoutLastFolderWidth = CalcElementsWidth();
                CollapseFoldersText(true, false);

                var restWidth = configuration.availableWidth - elementsWithoutLastFolderWidth;
                if (restWidth > 0)
                {
                    var lastFolderElement = visibleFolders.Last.Value;
                    if (restWidth <= configuration.minimalFolderText)
                    {
                        lastFolderElement.Collapsed = true;
                        lastFolderElement.FixWidth = null;
                        return;
                    }

                    // Padding is subtracted because FixWidth holds the text width alone and
                    // measurement adds the padding back.
                    lastFolderElement.FixWidth = restWidth - configuration.elementsWidthChecker.PaddingBetweenIconAndText;
                }
            }
        }

        /// <summary>
        /// Same scheme as TryReduceLastFolder, applied to the root shortcut. It measures with the
        /// root text hidden, shows the text again, then fixes it to the remaining width, or
        /// collapses it when that width is at or below minimalFolderText. It does nothing when
        /// there is no root or no room left.
        /// </summary>
        void TryReduceCdeShortcutText()
        {
            if (cdeRoot != null)
            {
                CollapseCdeShortcut(true);
                var elementsWithoutShortcutText = CalcElementsWidth();
                CollapseCdeShortcut(false);

                var restWidth = configuration.availableWidth - elementsWithoutShortcutText;
                if (restWidth > 0)
                {
                    if (restWidth <= configuration.minimalFolderText)
                    {
                        cdeRoot.Collapsed = true;
                        cdeRoot.FixWidth = null;
                        return;
                    }

                    cdeRoot.FixWidth = restWidth - configuration.elementsWidthChecker.PaddingBetweenIconAndText;
                }
            }
        }
        
        void CollapseCdeShortcut(bool collapse)
        {
            if (cdeRoot != null)
            {
                cdeRoot.Collapsed = collapse;
            }
        }

        /// <summary>
        /// Hides folders from the front of the path and passes each title to the multi-dot element.
        /// It stops once the path fits or one folder remains, so the last folder stays visible. The
        /// multi-dot is created before the loop so its icon counts in every measurement.
        /// </summary>
        void TryMultipointFolders()
        {
            if (visibleFolders.Any() == false)
            {
                return;
            }

            multiDotTruncationElement = new MultiDotTruncationElement();

            // Re-measures after each removal, so only as many folders are hidden as needed to fit
            // or to reach one folder.
            while (CalcElementsWidth() > configuration.availableWidth && visibleFolders.Count > 1)
            {
                LinkedListNode<CollapsableElement> first = visibleFolders.First;
                multiDotTruncationElement.AddElementBehind(first.Value.Title);
                visibleFolders.RemoveFirst();
            }
        }

        /// <summary>
        /// Sets Collapsed on every visible folder: collapseLast for the last one, collapse for the
        /// others. Folders already moved into the multi-dot are not touched.
        /// </summary>
        void CollapseFoldersText(bool collapse, bool collapseLast)
        {
            if (visibleFolders.Any() == false)
            {
                return;
            }

            var lastFolderElement = visibleFolders.Last.Value;
            foreach (var visibleFolder in visibleFolders)
            {
                if (visibleFolder == lastFolderElement)
                {
                    visibleFolder.Collapsed = collapseLast;
                }
                else
                {
                    visibleFolder.Collapsed = collapse;
                }
            }
        }

        /// <summary>
        /// Shrinks every folder except the last by one common factor, so their texts share the room
        /// left beside the rest of the path. restWidth is what remains after measuring with those
        /// folders collapsed. Since the full path did not fit, restWidth is smaller than their
        /// summed widths and the factor is below one.
        /// </summary>
        void TryReduceFoldersText()
        {
            if (visibleFolders.Any() == false)
            {
                return;
            }

            CollapseFoldersText(true, false);
            var elementsWithoutFoldersText = CalcElementsWidth();
            CollapseFoldersText(false, false);

            var restWidth = configuration.availableWidth - elementsWithoutFoldersText;
            if (restWidth > 0)
            {
                var lastFolder = visibleFolders.Last.Value;
                // Sum of the inner folders' full title widths including padding; this is the base
                // the factor divides.
                var sumFoldersWidth = visibleFolders.Where(x => x != lastFolder).Sum(x => configuration.elementsWidthChecker.GetTextPreferredWidth(x.Title) + configuration.elementsWidthChecker.PaddingBetweenIconAndText);
                // Example: restWidth 150 over folders measuring 100 and 200 (sum 300) gives a
                // factor of 0.5 and new widths 50 and 100, each stored minus padding.
                var twoSidedQ = (float)restWidth / (float)sumFoldersWidth;
                foreach (var visibleFolder in visibleFolders)
                {
                    if (visibleFolder != lastFolder)
                    {
                        var currentWidth = configuration.elementsWidthChecker.GetTextPreferredWidth(visibleFolder.Title) + configuration.elementsWidthChecker.PaddingBetweenIconAndText;
                        // Rounding down keeps each scaled width at or below its exact share.
                        var newFixWidth = Mathf.Floor(twoSidedQ * currentWidth);

                        // A folder whose scaled width would be at or below minimalFolderText is
                        // either kept at full width, when it is already that small, or collapsed
                        // to its icon.
                        if (newFixWidth <= configuration.minimalFolderText)
                        {
                            if (currentWidth <= configuration.minimalFolderText)
                            {
                                visibleFolder.FixWidth = currentWidth - configuration.elementsWidthChecker.PaddingBetweenIconAndText;
                                visibleFolder.Collapsed = false;
                            }
                            else
                            {
                                visibleFolder.FixWidth = null;
                                visibleFolder.Collapsed = true;
                            }
                        }
                        else
                        {
                            visibleFolder.FixWidth = newFixWidth - configuration.elementsWidthChecker.PaddingBetweenIconAndText;
                        }
                    }
                }
            }
        }

        IEnumerable<ITreeTraceElement> GetElementsWithWidths()
        {
            if (homeElement != null)
            {
                yield return homeElement;
            }

            if (error != null)
            {
                yield return error;
            }

            if (cdeRoot != null)
            {
                yield return cdeRoot;
            }

            if (loadingIndicator != null)
            {
                yield return loadingIndicator;
            }

            if (multiDotTruncationElement != null)
            {
                yield return multiDotTruncationElement;
            }

            if (visibleFolders.Any())
            {
                foreach (var visibleFolder in visibleFolders)
                {
                    yield return visibleFolder;
                }
            }
        }

        /// <summary>
        /// Appending with AddLast keeps the path order of sourceFolders.
        /// </summary>
        void FillVisibleFolders()
        {
            visibleFolders.Clear();
            if (sourceFolders.Any())
            {
                sourceFolders.ForEach(x => visibleFolders.AddLast(x));
            }
        }

        /// <summary>
        /// Text part of an element's width. It is zero when the element is null or collapsed;
        /// otherwise it is FixWidth or the preferred title width, plus the padding between icon and
        /// text.
        /// </summary>
        private float CalcCollapsableElementTextWidthWithPadding(CollapsableElement element)
        {
            if (element == null)
            {
                return 0f;
            }

            if (element.Collapsed)
            {
                return 0f;
            }

            if (element.FixWidth.HasValue)
            {
                return element.FixWidth.Value + configuration.elementsWidthChecker.PaddingBetweenIconAndText;
            }

            return configuration.elementsWidthChecker.GetTextPreferredWidth(element.Title) + configuration.elementsWidthChecker.PaddingBetweenIconAndText;
        }

        /// <summary>
        /// Width the path would take in its current state: one icon per element, the text part of
        /// the root and of each visible folder, plus delimeterWidth times count. Example: icon 24,
        /// separator 10, home, a root with text 60 and padding 8, and two collapsed folders give 24
        /// + 92 + 48 + 3×10 = 194.
        /// </summary>
        float CalcElementsWidth()
        {
            float result = 0f;
            int count = 0;
            if (homeElement != null)
            {
                result += configuration.elementsWidthChecker.ElementIconWidth;
                count++;
            }
            if (error != null)
            {
                result += configuration.elementsWidthChecker.ElementIconWidth;
                count--;
            }
            if (loadingIndicator != null)
            {
                result += configuration.elementsWidthChecker.ElementIconWidth;
                count++;
            }
            if (cdeRoot != null)
            {
                result += configuration.elementsWidthChecker.ElementIconWidth;
                var rootWidth = CalcCollapsableElementTextWidthWithPadding(cdeRoot);
                if (rootWidth > 0f)
                {
                    result += rootWidth;
                }
                count++;
            }
            if (multiDotTruncationElement != null)
            {
                result += configuration.elementsWidthChecker.ElementIconWidth;
                count++;
            }

            if (visibleFolders.Any())
            {
                foreach (var visibleFolder in visibleFolders)
                {
                    result += configuration.elementsWidthChecker.ElementIconWidth;
                    var folderTextWidth = CalcCollapsableElementTextWidthWithPadding(visibleFolder);
                    if (folderTextWidth > 0f)
                    {
                        result += folderTextWidth;
                    }
                }
                // With at least one folder, each non-folder element above adds one to count and
                // the folders add one less than their number. Count then equals the number of gaps
                // between shown elements.
                count += visibleFolders.Count - 1;
            }
            
            result += count * configuration.delimeterWidth;

            return result;
        }

        /// <summary>
        /// Drops references and empties sourceFolders; sourceFolders is null afterwards, so the
        /// instance cannot be recalculated. TreeTrace disposes each instance at the end of its
        /// using block.
        /// </summary>
        public void Dispose()
        {
            configuration = null;
            homeElement = null;
            loadingIndicator = null;
            error = null;
            cdeRoot = null;
            sourceFolders.Clear();
            sourceFolders = null;
        }
    }
}
