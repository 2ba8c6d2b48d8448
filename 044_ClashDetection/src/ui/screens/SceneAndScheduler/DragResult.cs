/*
 * Carries a drag's outcome: whether it started, which hover target is being dragged and where the
 * drop line sits.
 */
using ralveto;

namespace ui.screens.SceneAndScheduler
{
  public struct DragResult
  {
    public bool IsStarted;
    public HoverTarget DraggedElement;
    public float DropLinePos;

    public DragResult(bool isStarted, HoverTarget element, float dropLinePos)
    {
      IsStarted = isStarted;
      DraggedElement = element;
      DropLinePos = dropLinePos;
    }
  }
}
