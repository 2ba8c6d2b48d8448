/*
 * Opens a picker of right levels for a given user and reports the choice through the callback
 * passed to Show. Show wraps each descriptor so the generic picker can list it by Id and name,
 * sizes the list and preselects the current level. Picking an entry hides the canvas and calls the
 * callback with OK and the descriptor. Clicking the surrounding area hides it and calls the
 * callback with NONE and null.
 */
using System;
using System.Collections.Generic;
using aux;
using project.settings;
using UnityEngine;
using UnityEngine.UI;

public class PickRightsCanvas : MonoBehaviour
{
    [SerializeField] Canvas canvas;
    [SerializeField] UnityEngine.UI.Text username;
    [SerializeField] Button extenralArea;
    [SerializeField] FilteredScrollPicker picker;

    /// <summary>
    /// Upper bound on the rows shown before the list scrolls. The list height uses the smaller of
    /// this value and the item count.
    /// </summary>
    [SerializeField] int maxVisibleElements = 4;

    [Header("layout")]
    [SerializeField] LayoutElement scrollContentLayout;

    System.Action<Result, IRightLevelDescriptor> act;

    private void Awake()
    {
        picker.Init();
        picker.OnElementPicked += HandleUserPicked;
        extenralArea.onClick.AddListener(OnExternalClick);
        UpdateContentHeight(maxVisibleElements);
    }

    bool Visible
    {
        get => canvas.enabled;
        set
        {
            picker.IsActive = value;
            canvas.enabled = value;

            // Hiding also wipes the filter text and the list models, so every Show starts from a
            // fresh list.
            if (!value)
            {
                picker.filterInput.Clear();
                picker.ResetModel();
            }
        }
    }

    void UpdateContentHeight(int elements)
    {
        scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
    }

    public enum Result
    {
        NONE,
        OK
    }

    class RightsLevelWrapper : IUniqueData
    {
        public IRightLevelDescriptor rights;

        /// <summary>
        /// The picker matches the preselected item against this string form of the descriptor Id.
        /// </summary>
        public string Id => rights.Id.ToString();

        public string nameStr => rights.Name;

        public RightsLevelWrapper(IRightLevelDescriptor rights)
        {
            this.rights = rights;
        }
    }

    public void Show(string username, List<IRightLevelDescriptor> allRights, IRightLevelDescriptor rightsToSelect, Action<Result, IRightLevelDescriptor> act)
    {
        var allRightsCopy = allRights;
        UpdateContentHeight(Mathf.Min(maxVisibleElements, allRightsCopy.Count));
        
        this.username.text = username;
        
        Visible = true;  
        this.act = act;
        
        
        var toPick = new List<IUniqueData>();
        RightsLevelWrapper wrapToSelect = null;
        foreach (var r in allRightsCopy)
        {
            var wrap = new RightsLevelWrapper(r);
            toPick.Add(wrap);

            // Preselection compares descriptors by reference; a descriptor that is not in the list
            // leaves nothing selected.
            if (r == rightsToSelect)
                wrapToSelect = wrap;
        }

        picker.Refresh(toPick, wrapToSelect);
    }

    private void HandleUserPicked(IUniqueData data)
    {
        var res = Result.NONE;
        RightsLevelWrapper pickedRights = null;

        pickedRights = data as RightsLevelWrapper;
        if (pickedRights != null) 
            res = Result.OK;
        
        // The canvas is hidden before the callback runs, so the callback sees a closed picker and
        // can open it again.
        Visible = false;
        this.act?.Invoke(res, pickedRights.rights);
    }

    void OnExternalClick()
    {
        HideWithNullResult();
    }

    private void HideWithNullResult()
    {
        // Only a visible canvas reports NONE, so repeated Hide calls invoke the callback once.
        if (Visible)
        {
            Visible = false;
            act?.Invoke(Result.NONE, null);
        }
    }

    public void Hide()
    {
        HideWithNullResult();
    }
}
