/*
 * Tracks the state of a dialog that creates an RFI from a list of markers. It first checks the
 * user's creation rights, then loads the list of RFI managers, then sends the creation request.
 * Each step sets a request-active flag before its web call and clears it in the callback, writing
 * the outcome into evented properties. The rights callback starts the managers request only when
 * access is granted. FindOutMessage picks its wording from whichever request flag is still set, so
 * callbacks call it before clearing their own flag. Tracked property changes are re-raised through
 * the single OnChanged event.
 */
using amazon.lib;
using static amazon.lib.MarkerWebAPI;
using System.Collections.Generic;
using ralveto;
using vim;
using aux;

public class CreateNewRFIModel
{
	/// <summary>
	/// Raised when any property wired in the constructor changes; the managers callback also raises
	/// it directly.
	/// </summary>
	public event System.Action OnChanged;

	/// <summary>
	/// Markers the RFI will be created for; handed as they are to the creation request.
	/// </summary>
	private List<Marker> issues;

	public readonly EventedProperty<IList<RfiManager>> Managers = new EventedProperty<IList<RfiManager>>(null);
	/// <summary>
	/// Id of the chosen manager, or null to send no manager id with the creation request.
	/// </summary>
	public EventedProperty<long?> SelectedManager = new EventedProperty<long?>(null);
	public readonly EventedProperty<string> Message = new EventedProperty<string>(string.Empty);
	public readonly EventedProperty<bool> IsAccessAllowed = new EventedProperty<bool>(false);
	public readonly EventedProperty<bool> IsAnErrorOccured = new EventedProperty<bool>(false);
	public readonly EventedProperty<bool> IsManagersErrorOccured = new EventedProperty<bool>(false);
    public readonly EventedProperty<string> ManagersErrorMessage = new EventedProperty<string>(string.Empty);
	
	/// <summary>
	/// It combines IsRightsRequestActive and IsCreationRequestActive together.
	/// </summary>
	public readonly IGetEventedProperty<bool> IsBackgroundProcessActive;

	private readonly EventedProperty<bool> IsRightsRequestActive = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsManagersRequestActive = new EventedProperty<bool>(false);
	public readonly EventedProperty<bool> IsCreationRequestActive = new EventedProperty<bool>(false);
    /// <summary>
    /// Holds the in-flight creation request. Assigning a different value, including null, calls
    /// CancelRequest on the previous one, and IsCreationRequestActive is kept equal to whether a
    /// request is held.
    /// </summary>
    private ProgressAsyncInterface CreationRequest
    {
        get => _creationRequest;
        set
        {
            if (_creationRequest == value) return;
            _creationRequest?.CancelRequest();
            _creationRequest = value;
            IsCreationRequestActive.Value = _creationRequest != null;
        }
    }
    private ProgressAsyncInterface _creationRequest;

    public CreateNewRFIModel(List<Marker> issues)
	{
		this.issues = issues;

		// Built only from the rights and creation flags, so manager loading does not count as
		// background activity; the popup shows that with its own indicator.
		IsBackgroundProcessActive = new AnyTrueProps(IsRightsRequestActive, IsCreationRequestActive);

		Message.OnChanged += (string value) => { OnChanged?.Invoke(); };
		IsAccessAllowed.OnChanged += (bool value) => { OnChanged?.Invoke(); };
		IsBackgroundProcessActive.OnChanged += (bool value) => { OnChanged?.Invoke(); };
		IsAnErrorOccured.OnChanged += (bool value) => { OnChanged?.Invoke(); };
		IsManagersErrorOccured.OnChanged += (bool value) => { OnChanged?.Invoke(); };
		ManagersErrorMessage.OnChanged += (string value) => { OnChanged?.Invoke(); };
        SelectedManager.OnChanged += (long? valve) => { OnChanged?.Invoke(); };
        Managers.OnChanged += (IList<RfiManager> value) => { OnChanged?.Invoke(); };
    }

	/// <summary>
	/// Returns the model to its initial state; clearing CreationRequest cancels any creation still
	/// in flight. IsAccessAllowed is left as it is.
	/// </summary>
	public void Release()
	{
		Managers.Value = null;
		SelectedManager.Value = null;
        CreationRequest = null;
		IsRightsRequestActive.Value = false;
        IsManagersRequestActive.Value = false;
		Message.Value = string.Empty;
		IsAnErrorOccured.Value = false;
		IsManagersErrorOccured.Value = false;
		ManagersErrorMessage.Value = string.Empty;
    }

    /// <summary>
    /// Chooses the text by which request is active, checked in the order rights, managers,
    /// creation; with no flag set it returns the raw info text when the result is not OK.
    /// permissions is read only in the rights branch with an OK result, so other callers pass null.
    /// Example: a rights reply with Result.OK but create_draft false yields the not-enough-rights
    /// text.
    /// </summary>
    private string FindOutMessage(ResultInfo info, RfiPermissions permissions)
    {
        var code = info.res;
        if (IsRightsRequestActive.Value)
        {
            if (code == Result.OK)
            {
                return (permissions.create_draft) ? string.Empty : aux.UserText.GetLocalizedString("You don’t have enough rights in Procore to create a new RFI");
            }
            else
            {
                var format = aux.UserText.GetLocalizedString("Failed to retreive Procore rights: {0}");
                var reason = FindOutReason(info);
                return string.Format(format, reason);
            }
        }
        else if (IsManagersRequestActive.Value)
        {
            if (code == Result.OK)
            {
                return string.Empty;
            }
            else
            {
                var format = aux.UserText.GetLocalizedString("Failed to load the list of available RFI managers: {0}");
                var reason = FindOutReason(info);
				return string.Format(format, reason);
            }
        }
        else if(IsCreationRequestActive.Value)
        {
            if(code == Result.PROCORE_MISSING_ACCESS)
            {
                return aux.UserText.GetLocalizedString("You don't have enough rights to create RFI in Procore");
            }
            else if(code == Result.PROCORE_REQUIRE_RFI_MANAGER)
            {
                return aux.UserText.GetLocalizedString("Correspong Procore project doesn't have a default RFI manager. Please specify RFI manager explicitly");
            }
            else if (code == Result.OK)
            {
                return string.Empty;
            }
            else
            {
                var format = aux.UserText.GetLocalizedString("Failed to create RFI: {0}");
                var reason = FindOutReason(info);
                return string.Format(format, reason);
            }
        }
        else
        {
            return info.IsOk ? string.Empty : info.info;
        }
    }

    /// <summary>
    /// Builds the failure reason from the result and the readable name of the current provider.
    /// </summary>
    private string FindOutReason(ResultInfo info)
    {
        var cdeReadable = ProcoreHelper.GetCde().nn.ProviderReadable();
        return SkipContextBase.GetReason(info, cdeReadable);
    }

    public void SendRightRequest()
    {
        IsAnErrorOccured.Value = false;
        Message.Value = aux.UserText.GetLocalizedString("Loading");
        IsAccessAllowed.Value = false;
        IsRightsRequestActive.Value = true;
        // Captured now and compared in the callback, so a reply for a project other than the one
        // loaded at send time is dropped and leaves the flags untouched.
        var projectReference = LoadedProject.Instance?.GetProjectReference();
        var parameter = new System.Action<ProjectReference, ResultInfo, RfiPermissions>((reference, info, permissions) =>
        {
            if (projectReference != reference) return;
            var ok = info.IsOk && permissions.create_draft;
            IsAnErrorOccured.Value = !ok;
            IsAccessAllowed.Value = ok;
            // Computed while IsRightsRequestActive is still true so the rights wording is chosen;
            // the flag is cleared only afterwards.
            Message.Value = FindOutMessage(info, permissions);
            IsRightsRequestActive.Value = false;
            if (ok)
            {
                // Managers are loaded only after rights are confirmed.
                SendManagersRequest();
            }
        });
        MarkerWebAPI.RequestProcoreRfiPermissions(projectReference, parameter);
    }

    public void SendManagersRequest()
    {
        IsManagersErrorOccured.Value = false;
        ManagersErrorMessage.Value = string.Empty;
        IsManagersRequestActive.Value = true;
        // Selection and list are cleared first so a stale manager cannot be sent while the new
        // list loads.
        SelectedManager.Value = null;
        Managers.Value = null;
        var projectReference = LoadedProject.Instance?.GetProjectReference();
        var parameter = new System.Action<ProjectReference, ResultInfo, List<RfiManager>>((reference, info, managers) =>
        {
            if (projectReference != reference) return;
            var ok = info.IsOk;
            IsManagersErrorOccured.Value = !ok;
            ManagersErrorMessage.Value = FindOutMessage(info, null);
            if (ok)
            {
                // On failure Managers stays null, which leaves only the default entry in the
                // popup's combobox.
                Managers.Value = managers;
            }
            IsManagersRequestActive.Value = false;
            OnChanged?.Invoke();
        });
        MarkerWebAPI.RequestProcoreManagers(projectReference, parameter);
    }

    public void SendCreationRequest(string subject, string question, System.Action finalizer)
    {
        // Validation runs before any request. The subject is checked first, so with both fields
        // empty the message names only the subject.
        if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(question))
        {
            IsAnErrorOccured.Value = true;
            var fieldName = (string.IsNullOrEmpty(subject)) ? aux.UserText.GetLocalizedString("subject") :
                (string.IsNullOrEmpty(question)) ? aux.UserText.GetLocalizedString("question") : string.Empty;
			var format = aux.UserText.GetLocalizedString("Please specify the {0} for RFI");
            var text = string.Format(format, fieldName);
			Message.Value = text;
            return;
        }
        var parameter = new System.Action<ResultInfo, string>((info, url) =>
        {
            var ok = info.IsOk;
            IsAnErrorOccured.Value = !ok;
            // Called before CreationRequest is cleared so the creation branch applies while its
            // flag is still set.
            Message.Value = FindOutMessage(info, null);
            CreationRequest = null;
            if (info.IsOk)
            {
                // On success the returned url is opened and the finalizer runs; on failure the
                // dialog stays open showing the error message.
                aux.UnityHelpersShared.OpenURL(url);
                finalizer?.Invoke();
            }
        });
        IsAnErrorOccured.Value = false;
        Message.Value = aux.UserText.GetLocalizedString("Creating a new RFI in Procore");
        // Assigning a new request cancels any earlier one that is still pending.
        CreationRequest = new ProgressAsync(null, true);
        // A null selection sends no manager id.
        var managerId = (SelectedManager.Value != null) ? SelectedManager.Value.Value.ToString() : null;
        Marker.api.RequestProcoreCreate(subject, question, managerId, issues, CreationRequest, parameter);
    }
}
