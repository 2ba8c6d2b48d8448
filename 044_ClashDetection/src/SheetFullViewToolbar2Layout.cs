/*
 * Shows as many toolbar button groups as fit in the width left after room is kept for the
 * previous/next buttons and a left margin, and hides the rest in a fixed priority order. Update
 * recomputes only when the transform's width changes or SetEditMarkupContentEnabled asks for a
 * refresh, so new visibility is applied on the next Update and not at once.
 */
using System.Collections.Generic;
using UnityEngine;

/*
 * Responsible for showing and hiding buttons groups depending on the available width for each button group.
 */

public class SheetFullViewToolbar2Layout : MonoBehaviour
{
    private const int minContentWidth = 193;
    private const int prevAndNextButtonsContentWdth = 116;
    private const int leftOffset = 12;
    public RectTransform RectTransform;

    public GameObject HistoryContent;
    public GameObject ZoomContent;
    public GameObject DocumentContent;

    public GameObject EditMarkupContent;
    public GameObject ToggleIssuesContent;


    private bool editMarkupContentEnabled;
    private bool forceRefresh;

    private float _prevWidth;

    /// <summary>
    /// Width left for the groups, e.g. a 500-wide transform leaves 500 - 116 - 12 = 372.
    /// </summary>
    private float contentWidth => RectTransform.rect.width - prevAndNextButtonsContentWdth - leftOffset;
    
    public void Update()
    {
        if (forceRefresh || _prevWidth != RectTransform.rect.width)
        {
            forceRefresh = false;
            _prevWidth = RectTransform.rect.width;
            Refresh();
        }
    }

    public void SetEditMarkupContentEnabled(bool value)
    {
        editMarkupContentEnabled = value;
        // When disabled, Refresh leaves this group out of its list, so this call is the only thing
        // that hides it.
        EditMarkupContent.SetActive(value);
        // The list order in Refresh decides which groups stay when space runs short, with edit
        // markup first whenever it is enabled.
        forceRefresh = true;
    }

    private void Refresh()
    {
        List<GameObject> buttons;
        if (editMarkupContentEnabled)
        {
            buttons = new List<GameObject>
            {

                EditMarkupContent,
                ZoomContent,
                ToggleIssuesContent,
                HistoryContent,
                DocumentContent
            };
        }
        else
        {
            buttons = new List<GameObject>
            {
                ZoomContent,
                ToggleIssuesContent,
                HistoryContent,
                DocumentContent
            };
        }

        // Each group needs 193 units, so with contentWidth 372, floor(372 / 193) = 1 and only the
        // first list entry stays active; a negative width gives a negative count and hides every
        // group.
        int count = Mathf.Min(buttons.Count, Mathf.FloorToInt(contentWidth / minContentWidth));
        for(int i = 0; i < buttons.Count; i++)
        {
            bool show = i < count;
            buttons[i].SetActive(show);
        }
    }
}
