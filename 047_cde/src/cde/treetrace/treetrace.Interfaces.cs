/*
 * Contracts for a path display. The controller receives a selected item, a PathSource or a Box
 * folder. A path builder collects home, root, folder, loading and error elements through
 * IPBElementsBuilder, and OnRefresh tells the view to read them again. Each element is given a
 * view or opener whose overloads cover the concrete element types. IElementsWidthChecker supplies
 * the measurements the view uses to fit the path when HandleAvailableWidthChanged is called.
 */
namespace cde.treetrace;

using System;

using amazon.lib;

using amazon.lib.CDE;

using cde.maingallery;



/// <summary>
/// ShowIn draws the element and OpenIn navigates to it; ElementType gives its category without a
/// type test.
/// </summary>
public interface ITreeTraceElement
{
    void ShowIn(ITreeTraceElementView elementView);
    void OpenIn(ITreeTraceElementOpener opener);
    TreeTraceElementType ElementType { get; }
}

/// <summary>
/// Only home, roots and folders can be opened. File elements have no Open overload, so clicking a
/// file cannot navigate through here.
/// </summary>
public interface ITreeTraceElementOpener
{
    void Open(BoxRootElement element);
    void Open(BoxFolderElement element);
    void Open(AsiteRootElement element);
    void Open(AsiteFolderElement asiteFolderElement);
    void Open(HomeElement homeElement);
    void Open(ProcoreRootElement procoreRootElement);
    void Open(ProcoreFolderElement procoreFolderElement);

    void Open(ForgeRootElement forgeRootElement);
    void Open(ForgeFolderElement forgeFolderElement);

    void Open(SharepointRootElement element);
    void Open(SharepointLibraryElement element);
    void Open(SharepointFolderElement element);
}

/// <summary>
/// GetPreferredWidth takes optional text that defaults to null. The three properties give the icon
/// width, the gap between icon and text, and the minimum text width for layout arithmetic.
/// </summary>
public interface IElementsWidthChecker
{
    float GetPreferredWidth(string? text = null);
    float GetTextPreferredWidth(string text);

    float ElementIconWidth { get; }
    float PaddingBetweenIconAndText { get; }
    float MinimalTextWidth { get; }
}

/// <summary>
/// Show covers more kinds than the opener, including files, truncation, collapse, loading and
/// error. Among folders, only SharePoint has a Show overload.
/// </summary>
public interface ITreeTraceElementView : IElementsWidthChecker
{
    event Action OnClick;

    void Show(AsiteRootElement element);
    void Show(AsiteFileElement element);
    void Show(BoxRootElement element);
    void Show(BoxFileElement boxFileElement);
    void Show(LoadingIndicatorElement element);
    void Show(ErrorLoadingIndicatorElement element);
    void Show(CollapsableElement element);
    void Show(HomeElement homeElement);
    void Show(MultiDotTruncationElement element);
    void Show(ProcoreRootElement procoreRootElement);
    void Show(ProcoreFileElement procoreFileElement);

    void Show(ForgeRootElement forgeRootElement);
    void Show(ForgeFileElement forgeFileElement);

    void Show(SharepointRootElement spRootElemnt);
    void Show(SharepointFolderElement spFolderElemnt);
    void Show(SharepointFileElement spFileElemnt);
}

/// <summary>
/// Several entry points choose what the path shows: an element with a title, a gallery model, a
/// PathSource, or a Box folder for the connect dialog.
/// </summary>
public interface ITreeTraceController
{
    event Action<ITreeTraceElement> OnElementClick;

    void InitView(ITreeTraceView view);
    void Clear();
    void ShowSelectedItem(ElementWithTitle selectedItem);
    void ShowSelectedItem(IMainGalleryItemModel selectedItem);
    void ShowPathFromSource(PathSource pathSource);
    void ShowPathForConnectBoxDialog(Box.Folder folder);
    void HandleAvailableWidthChanged();
}

/// <summary>
/// RefreshPathBuilder replaces the builder whose elements the view displays.
/// </summary>
public interface ITreeTraceView
{
    void Clear();
    void RefreshPathBuilder(ITreeTracePathBuilder newBuilder);
    void SetSelectedElement(ElementWithTitle element);
    void HandleAvailableWidthChanged();

    event Action<ITreeTraceElement> OnElementClick;

}

/// <summary>
/// OnRefresh signals that GetElements has new content; Dispose is a separate step from Clear.
/// </summary>
public interface ITreeTracePathBuilder
{
    event Action OnRefresh;
    PathBuilderElements GetElements();
    void Clear();
    void Dispose();
}

/// <summary>
/// Folders are added one at a time, while root, home, loading and error are set. Each of the five
/// backends has both an AddFolder and a SetCdeRoot overload.
/// </summary>
public interface IPBElementsBuilder
{
    void AddFolder(BoxFolderElement element);
    void AddFolder(ProcoreFolderElement element);
    void AddFolder(ForgeFolderElement element);
    void AddFolder(AsiteFolderElement element);
    void AddFolder(SharepointFolderElement element);

    void SetCdeRoot(AsiteRootElement element);
    void SetCdeRoot(BoxRootElement element);
    void SetCdeRoot(ProcoreRootElement element);
    void SetCdeRoot(ForgeRootElement element);
    void SetCdeRoot(SharepointRootElement element);
    void SetHome(HomeElement element);
    void SetLoading(LoadingIndicatorElement element);
    void SetError(ErrorLoadingIndicatorElement element);
}
/// <summary>
/// Numbered from zero: Home through File give the values zero to six.
/// </summary>
public enum TreeTraceElementType
{
    Home,
    CdeShortcut,
    Error,
    Loading,
    MultiDot,
    Folder,
    File,
}
