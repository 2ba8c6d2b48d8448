/*
 * Shows as many active elements as fit in the content width. It re-runs the fit in FixedUpdate
 * after an element's own active flag changes or the content width changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace issueTracker
{
  public class IconsLayout : MonoBehaviour
  {
    [SerializeField] private RectTransform content;
    [SerializeField] private IconLayoutElementBase[] items;

    private float lastWidth = 0;
    private bool isLayoutDirty = false;

    private void Awake()
    {
      foreach (var item in items)
      {
        item.OnActiveChanged += () => isLayoutDirty = true;
      }
    }

    private void FixedUpdate()
    {
      // The dirty flag is read and cleared before the width check, so a flag set during the
      // refresh triggers another pass.
      var dirty = isLayoutDirty;
      isLayoutDirty = false;

      if (lastWidth != content.rect.width)
      {
        lastWidth = content.rect.width;
        dirty = true;
      }

      if (dirty) RefreshVisibility();
    }

    public void RefreshVisibility()
    {
      isLayoutDirty = false;
      foreach (var item in items)
      {
        // Every element is hidden first, so the width check starts from an empty row.
        item.SetIsActiveByLayout(false);
      }

      var pWidth = content.rect.width;

      // Walking from the last item gives later items priority. Each active item is shown, the
      // layout is rebuilt and measured, and the item is hidden again if it overflows. A wide item
      // can be skipped while an earlier, narrower one still fits.
      for (var i = items.Length - 1; i >= 0; i--)
      {
        var item = items[i];
        if (item.IsActive == false) continue;

        item.SetIsActiveByLayout(true);
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        if (LayoutUtility.GetPreferredWidth(content) > pWidth)
        {
          item.SetIsActiveByLayout(false);
        }
      }
    }
  }
}
