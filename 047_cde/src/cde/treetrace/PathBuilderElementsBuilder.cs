/*
 * Collects the parts of a breadcrumb one call at a time and hands them to PathBuilderElements in
 * one go. The folder overloads append in call order, which becomes the path order. SetCdeRoot and
 * the other setters replace any earlier value.
 */
using System.Collections.Generic;

namespace cde.treetrace
{
    public class PathBuilderElementsBuilder : IPBElementsBuilder
    {
        List<CollapsableElement> sourceFolderElements = new List<CollapsableElement>();
        private HomeElement homeElement;
        private LoadingIndicatorElement loadingElement;
        private ErrorLoadingIndicatorElement errorElement;

        private CollapsableElement cdeRootElement;

        /// <summary>
        /// Can be called more than once: PathBuilderElements copies the folder list, so folders
        /// added later affect only later results.
        /// </summary>
        public PathBuilderElements ToElements()
        {
            return new PathBuilderElements(homeElement, cdeRootElement, loadingElement, errorElement, sourceFolderElements);
        }

        public void AddFolder(BoxFolderElement element)
        {
            sourceFolderElements.Add(element);
        }

        public void AddFolder(AsiteFolderElement element)
        {
            sourceFolderElements.Add(element);
        }

        public void AddFolder(ProcoreFolderElement element)
        {
            sourceFolderElements.Add(element);
        }

        public void AddFolder(ForgeFolderElement element)
        {
            sourceFolderElements.Add(element);
        }

        public void AddFolder(SharepointFolderElement element)
        {
            sourceFolderElements.Add(element);
        }

        /// <summary>
        /// Each overload accepts one specific root type, and all of them store into the same field.
        /// </summary>
        public void SetCdeRoot(AsiteRootElement element)
        {
            cdeRootElement = element;
        }

        public void SetCdeRoot(BoxRootElement element)
        {
            cdeRootElement = element;
        }

        public void SetCdeRoot(ProcoreRootElement element)
        {
            cdeRootElement = element;
        }

        public void SetCdeRoot(ForgeRootElement element)
        {
            cdeRootElement = element;
        }

        public void SetCdeRoot(SharepointRootElement element)
        {
            cdeRootElement = element;
        }

        public void SetHome(HomeElement element) { homeElement = element; }
        public void SetLoading(LoadingIndicatorElement element) { loadingElement = element; }
        public void SetError(ErrorLoadingIndicatorElement element) { errorElement = element; }
    }
}
