/*
 * Hover tooltip for the 3D view. It shows either an object's properties, loaded asynchronously for
 * the attributes of the current preset, or issue fields built from marker data. The rows are
 * pushed to every registered view. Every public call replaces requestToken, so a property load
 * that finishes after a newer call is discarded. The views are created lazily on first show, and
 * an Igloo view is added when that bridge is active.
 */
using System.Collections.Generic;
using static SceneBuilder;
using vim;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;
using aux;
using Marker = vim.Marker;
using Vector2 = UnityEngine.Vector2;

public class Tooltip3D
{
    private List<ITooltip3DView> views = new List<ITooltip3DView>();
    /// <summary>
    /// Compared by reference only. A fresh object marks each load, and null means no load is
    /// current.
    /// </summary>
    private object requestToken;
    private bool viewsInited = false;

    public void LoadAndShowObjectProps(Vector2 positionUI, EntityID id)
    {
        // Clearing the token discards any load still in flight. A new token is set only if a load
        // starts.
        requestToken = null;

        if (!id.IsEmpty) {
            LoadPropsOrHide(positionUI, id);
        }
        else {
            Hide();
        }
    }

    public void ShowIssueProps(Vector2 positionUI, MarkerComponent issue)
    {
        requestToken = null;
        if(issue?.data != null)
            ShowViews(positionUI, GetPropertiesList(issue));
        else
            Hide();
    }

    /// <summary>
    /// Before the first show no views exist, so there is nothing to hide.
    /// </summary>
    public void Hide() {
        requestToken = null;
        if (viewsInited) {
            HideViews();
        }
    }

    /// <summary>
    /// Async void, so callers do not wait. Preset attributes that are null, or whose Get returns
    /// null, are skipped. With none left, the tooltip hides without querying.
    /// </summary>
    private async void LoadPropsOrHide(Vector2 positionUI, EntityID id)
    {
        var currPreset = PropertiesPresetController.Instance?.CurrentPreset;
        var attribs = new List<ralveto.db.AttribBase>();
        foreach (var attrib in currPreset.attribs) {
            var dbAttrib = attrib?.Get();
            if(dbAttrib != null)
                attribs.Add(dbAttrib);
        }

        if (attribs.Count > 0) {
            var token = new object();
            requestToken = token;
            var result = await SceneOperationsQueue.Instance.EnqueueTreeModelOperation("GetQuick props for hover in 3D",
                                                                                       () => SceneBuilder.Instance.TreeModel.GetQuickAttribValuesAsync(
                                                                                           new List<EntityID> {id}, attribs), TreeModelResultQuickAttribValues.From);

            // Applied only if no later call has replaced the token during the await.
            if (token == requestToken) {
                // Shown only for exactly one result item, with the same id and at least one
                // property. Anything else hides the tooltip.
                if (result?.Items?.Count == 1 && result.Items[0].EntityID.Equals(id) && result.Items[0].Props?.Count > 0) {
                    ShowViews(positionUI, GetPropertiesList(result.Items[0]));
                }
                else {
                    Hide();
                }
            }
        }
        else {
            Hide();
        }
    }

    private void ShowViews(Vector2 uiPosition, List<(string propertyName, string propertyValue)> properties)
    {
        InitViews();
        foreach (var view in views) {
            view.Show(uiPosition, properties);
        }
    }

    private void HideViews()
    {
        foreach (var view in views) {
            view.IsVisible = false;
        }
    }

    /// <summary>
    /// Each row holds the attribute's display name plus ":" and the value formatted by
    /// UnitsConverter.
    /// </summary>
    private List<(string propertyName, string propertyValue)> GetPropertiesList(
        TreeModelResultQuickAttribValues.Item item)
    {
        List<(string propertyName, string propertyValue)> valuesToShow = new List<(string propertyName, string propertyValue)>();
        foreach (var av in item.Props) {
            string propNameWithDelimiter = av.Attrib.display_name + ":";
            string formattedValue = UnitsConverter.FormatValueToString(av.Value);
            valuesToShow.Add((propNameWithDelimiter, formattedValue));
        }

        return valuesToShow;
    }

    /// <summary>
    /// The first row combines the type prefix (BCF, 2D, 3D or none) with Stamp, Clash or Issue, and
    /// the stamp check is made before the clash check. The marker id is shown only for non-local
    /// projects: a 3D clash with id 42 gives ("3D Clash ID:", "42"), while a local stamp with no
    /// type gives ("Stamp", "").
    /// </summary>
    private List<(string propertyName, string propertyValue)> GetPropertiesList(MarkerComponent issue)
    {
        string get_2D_3D_Type(Marker marker) {
            switch (MarkersHelperShared.GetIdentificationType(marker))
            {
                case IssueTypeIdentification.ethiShared:
                    return "BCF";
                case IssueTypeIdentification.Layout2D:
                    return "2D";
                case IssueTypeIdentification.Issue3D:
                    return "3D";
                default:
                    return string.Empty;
            }
        }
        List<(string propertyName, string propertyValue)> valuesToShow = new List<(string propertyName, string propertyValue)>();
        var marker = issue.data;
        
        var issueType = get_2D_3D_Type(marker);
        var additionalInfo = StampsHelperShared.IsStamp(marker) ? "Stamp" : MarkersHelperShared.IsClash(marker) ? "Clash" : "Issue";
        var uniqueIssueName = !string.IsNullOrEmpty(issueType) ? issueType ?? "" : string.Empty;
        var connectedToRemote = LoadedProject.Instance is {IsLocal: false};
        
        // Adds a separating space only when a type prefix exists.
        if(!string.IsNullOrEmpty(uniqueIssueName)) uniqueIssueName += " ";

        if (connectedToRemote)
        {
            valuesToShow.Add((uniqueIssueName + additionalInfo + " ID:", $"{marker.Id}"));
        }
        else
        {
            valuesToShow.Add((uniqueIssueName + additionalInfo, string.Empty));
        }

        if (StampsHelperShared.IsStamp(marker))
        {
            // The abbreviation row is added only for stamps. The tags row is added only when tags
            // exist.
            valuesToShow.Add(("Abbreviation:", marker.StampAbbr.ToUpper()));
        }
        valuesToShow.Add(
            ("Assignee:", aux.Singleton<services.AccountController>.Instance.GetUserName(marker.Assigned)));
        valuesToShow.Add(("Title:", marker.notNullTitle()));
        if (marker.Tags?.Count > 0) {
            valuesToShow.Add(("Tags:", marker.Tags.FormString()));
        }

        return valuesToShow;
    }

    /// <summary>
    /// Runs once. The Igloo check is made only at the first show, and the list is never cleared.
    /// </summary>
    private void InitViews()
    {
        if (viewsInited) return;
        viewsInited = true;
        views.Add(Tooltip3D_UI.Instance);
        if (ViewerIglooControllerBridge.IsActive) {
            views.Add(iglooTooltip.IglooTooltip3dView.Instance);
        }
    }
}
