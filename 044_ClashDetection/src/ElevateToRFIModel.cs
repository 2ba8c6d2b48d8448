/*
 * Holds the state of the "elevate issues to an RFI" flow, which has three asynchronous steps: a
 * rights check, a search for RFIs, and attaching the issues to the chosen RFI. Each step sets its
 * own request flag and a status message, sends a MarkerWebAPI call and updates the flags and
 * message in its callback. Changes to the message, access, error and combined busy properties are
 * forwarded through the single OnChanged event, which a view can use to redraw. A search fills
 * RFIs with presenters, and clicking one of them makes it SelectedRFI. That selection must exist
 * before SendElevateRFIRequest is called.
 */
#nullable enable
using amazon.lib;
using static amazon.lib.MarkerWebAPI;
using aux;
using rfi.elevating;
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using vim;

public class ElevateToRFIModel
{
    //all - task common data
    private List<Marker> issues;
    private RFIView prefab;
    private RFIPresenter? _selectedRFI;

    // list of stcock RFIs
    public readonly List<RFIPresenter> RFIs = new();

    // status information
    public readonly EventedProperty<string> Message = new(string.Empty);
    public readonly EventedProperty<bool> IsAccessAllowed = new(false);
    public readonly EventedProperty<bool> IsAnErrorOccured = new(false);
    private readonly EventedProperty<bool> IsRightsRequestActive = new(false);
    public readonly EventedProperty<bool> IsSearchRequestActive = new(false);
    public readonly EventedProperty<bool> IsElevationRequestActive = new(false);
    /// <summary>
    /// Built from the rights, search and elevation flags, so one property covers all three pending
    /// requests.
    /// </summary>
    public readonly IGetEventedProperty<bool> IsBackgroundProcessActive;

    private ProgressAsyncInterface? _elevatingRequest;

    public event Action? OnChanged;

	#region Properties

    public RFIPresenter? SelectedRFI
    {
        get => _selectedRFI;
        // Clears IsSelected on the previous presenter and sets it on the new one, so at most one
        // presenter shows as selected.
        set
        {
            if (_selectedRFI == value)
                return;

            if(_selectedRFI != null)
                _selectedRFI.IsSelected.Value = false;

            _selectedRFI = value;

            if(_selectedRFI!=null)
                _selectedRFI.IsSelected.Value = true;

            OnChanged?.Invoke();
        }
    }
    private ProgressAsyncInterface? ElevatingRequest
    {
        get => _elevatingRequest;
        // Replacing or clearing the request calls CancelRequest on the previous one, and
        // IsElevationRequestActive follows whether one is held.
        set
        {
            if (_elevatingRequest == value)
                return;

            _elevatingRequest?.CancelRequest();

            _elevatingRequest = value;
            IsElevationRequestActive.Value = _elevatingRequest!=null;
        }
    }

    #endregion //Properties

    

    public ElevateToRFIModel(List<Marker> issues, RFIView prefab)
    {
        this.issues = issues;
        this.prefab = prefab;

        IsBackgroundProcessActive = new AnyTrueProps(IsRightsRequestActive, IsSearchRequestActive, IsElevationRequestActive);

        #region Event Forwarding

        Message.OnChanged += (string value) => OnChanged?.Invoke();
        IsAccessAllowed.OnChanged += (bool value) => OnChanged?.Invoke();
        // The search and elevation flags reach OnChanged only through this combined property.
        IsBackgroundProcessActive.OnChanged += (bool value) => OnChanged?.Invoke();
        IsAnErrorOccured.OnChanged += (bool value) => OnChanged?.Invoke();

        #endregion //Event Forwarding
    }

    #region public Interface
	/// <summary>
	/// Runs when the popup opens: it resets the access and error state, marks the rights request as
	/// busy, and asks for the project's RFI permissions.
	/// </summary>
	public void SendRightRequest()
    {
        #region local variables
        IsAnErrorOccured.Value = false;
        Message.Value = UserText.GetLocalizedString("Loading");
        IsAccessAllowed.Value = false;
        IsRightsRequestActive.Value = true;

        ProjectReference? projectReference = LoadedProject.Instance?.GetProjectReference();

        #endregion //local variables

        #region Callback
        Action<ProjectReference, ResultInfo, MarkerWebAPI.RfiPermissions> callback = (ProjectReference reference, ResultInfo info, MarkerWebAPI.RfiPermissions permissions) =>
        {
            // Ignores a response for a project other than the one captured when the request was
            // sent.
            if (projectReference != reference)
                return;

            // Elevation is allowed only when the call succeeded and the permissions include
            // create_open.
            var isAbleToElevate = info.IsOk && permissions.create_open;

            IsAnErrorOccured.Value = !isAbleToElevate;
            IsAccessAllowed.Value = isAbleToElevate;

            // The message is worked out while IsRightsRequestActive is still true, so
            // FindOutMessage takes the rights branch; the flag is cleared only afterwards.
            Message.Value = FindOutMessage(info, permissions);
            IsRightsRequestActive.Value = false;
        };

        #endregion //Callback

        MarkerWebAPI.RequestProcoreRfiPermissions(projectReference, callback);
    }

    /// <summary>
    /// Release first drops the old results, the selection and any elevation in progress, but it
    /// leaves IsAccessAllowed alone, so search stays enabled.
    /// </summary>
    public void SendSearchRequest(string pattern)
    {
        Release();

        #region local variables
        IsAnErrorOccured.Value = false;
        Message.Value = string.Format(UserText.GetLocalizedString("Searching for \"{0}\""), pattern);
        IsSearchRequestActive.Value = true;

        var projectReference = LoadedProject.Instance?.GetProjectReference();

        #endregion //local variables

        #region Callback

        Action<ProjectReference, ResultInfo, List<MarkerWebAPI.Rfi>> callback = (ProjectReference reference, ResultInfo info, List<MarkerWebAPI.Rfi> rfis) =>
        {
            if (projectReference != reference)
                return;

            // Results are added before the message is built, so FindOutMessage can count them and
            // report "No matches found" for an empty result.
            if (info.res == Result.OK)
                RFIs.AddRange(GenerateRFIsPresenters(rfis));

            IsAnErrorOccured.Value = !info.IsOk;
            Message.Value = FindOutMessage(info, null);
            IsSearchRequestActive.Value = false;
        };

        #endregion //Callback

        MarkerWebAPI.RequestProcoreRfiList(projectReference, pattern, callback);

    }

    /// <summary>
    /// Needs a selected RFI. finalizer is called only on success, after the returned URL has been
    /// opened.
    /// </summary>
    public void SendElevateRFIRequest(Action finalizer)
    {
        IsAnErrorOccured.Value = false;
        Message.Value = UserText.GetLocalizedString("Elevating to RFI");

        #region Callback
        Action<ResultInfo, string> callback = (ResultInfo info, string url) =>
        {
            IsAnErrorOccured.Value = !info.IsOk;
            Message.Value = FindOutMessage(info, null);

            // Cleared after FindOutMessage, which needs IsElevationRequestActive still true to
            // choose the elevation wording.
            ElevatingRequest = null;

            if (!info.IsOk)
                return;

            aux.UnityHelpersShared.OpenURL(url);
            finalizer?.Invoke();
        };

        #endregion //Callback

        // Presenters exist only for RFIs that have an id (see GenerateRFIsPresenters), so Value is
        // set for any selectable RFI.
        string rfiId = SelectedRFI!.RawData.id.Value.ToString();

        ElevatingRequest = new ProgressAsync();
        Marker.api.RequestProcoreAttach(rfiId, issues, ElevatingRequest, callback);
    }

    /// <summary>
    /// Releases and removes every presenter, clears the selection and message, cancels any
    /// elevation request, and lowers the rights, search and error flags.
    /// </summary>
    public void Release()
    {
        foreach(var rfi in RFIs)
            rfi.Release();

        RFIs.Clear();
        SelectedRFI = null;

        Message.Value = string.Empty;

        ElevatingRequest = null;
        IsRightsRequestActive.Value = false;
        IsSearchRequestActive.Value = false;
        IsAnErrorOccured.Value = false;
    }
    #endregion //public Interface

    #region private Interface

    /// <summary>
    /// Chooses the wording by which request flag is still raised, checking rights first, then
    /// search, then elevation, and returns empty when none is raised. For example, a search that
    /// succeeds with zero RFIs gives "No matches found", and an elevation answered with NO_ACCESS
    /// gives the rights message instead of the generic failure.
    /// </summary>
    private string FindOutMessage(ResultInfo info, MarkerWebAPI.RfiPermissions? permissions)
    {
        var code = info.res;
        
        #region Requesting Permissions
        if (IsRightsRequestActive.Value)
        {
            if (code == Result.OK)
            {
                // When the rights flag is raised, the permissions argument comes from the rights
                // callback, so it is not null here.
                if(!permissions!.create_open)
                    return UserText.GetLocalizedString("You must have admin rights for RFI in Procore in order to elevate Evvirel issues to existing RFIs");

                return UserText.GetLocalizedString("Search for RFI by # or subject");
            }

            var template = UserText.GetLocalizedString("Failed to retreive Procore rights: {0}");
            var reason = FindOutReason(info);

            return string.Format(template, reason);
        }
        #endregion //Requesting Permissions

        #region Search for RFI
        if (IsSearchRequestActive.Value)
        {
            if (code == Result.OK)
            {
                if (RFIs == null || RFIs.Count <= 0)
                    return UserText.GetLocalizedString("No matches found");

                return string.Empty;
            }

            var template = UserText.GetLocalizedString("Search failed: {0}");
            var reason = FindOutReason(info);

            return string.Format(template, reason);
        }
        #endregion //Search for RFI

        #region Elevating to RFI
        if (IsElevationRequestActive.Value)
        {
            if (code == Result.NO_ACCESS)
                return UserText.GetLocalizedString("You must have rights in Procore to add a response to selected RFI");

            if (code == Result.OK)
                return string.Empty;

            var template = UserText.GetLocalizedString("Failed to elevate issue(s) to selected RFI: {0}");
            var reason = FindOutReason(info);

            return string.Format(template, reason);
        }
        #endregion //Elevating to RFI

        return string.Empty;
    }

    private string FindOutReason(ResultInfo info)
    {
        // The reason text comes from SkipContextBase.GetReason, given the readable provider name
        // of the current context.
        var context = ProcoreHelper.GetCde().nn;
        var providerName = context.ProviderReadable();
        return SkipContextBase.GetReason(info, providerName);
    }

    /// <summary>
    /// RFIs without an id are logged and skipped. Each presenter's click selects that presenter.
    /// </summary>
    private ICollection<RFIPresenter> GenerateRFIsPresenters(ICollection<MarkerWebAPI.Rfi> rfis)
    {
        var presenters = new List<RFIPresenter>();

        foreach (var rfi in rfis)
        {
            if (!rfi.id.HasValue)
            {
                Debug.LogWarning("Wrong RFI item data");
                continue;
            }

            var presenter = new RFIPresenter(rfi, prefab);
            presenter.OnClicked += () => SelectedRFI = presenter;
            presenters.Add(presenter);
        }

        return presenters;
    }
	#endregion //private Interface
}
