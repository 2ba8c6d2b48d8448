/*
 * Adapts an IssueFilterPresetPresenter to the drag-and-drop interface, reporting the presenter's
 * DragArea as the draggable rect and its DropArea as the drop target.
 */
using ViewerData.GUI_5.Common.DragNDrop;

namespace issue.filter
{
  public class IssueFilterPresetPresenterWrapper : IDragNDropItem
  {
    public readonly IssueFilterPresetPresenter basePresenter;
    public IssueFilterPresetPresenterWrapper(IssueFilterPresetPresenter presenter)
    {
      this.basePresenter = presenter;
    } 
    
    public UnityEngine.RectTransform GetActiveDragableRT()
    {
      return basePresenter.DragArea;
    }

    public UnityEngine.RectTransform GetActiveDropTargetRT()
    {
      return basePresenter.DropArea;
    }
  }
}
