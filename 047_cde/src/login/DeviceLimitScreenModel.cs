/*
 * Screen model for a device-limit flow: it loads the account's sessions, lets one be removed, and
 * finishes sign-in. Each request runs through AppOp.Exec.App, and its context is kept in a
 * per-request property, so a second call of the same kind returns early and IsAnyRequestSent
 * pauses the auto-refresh. Fetched rows live in OriginalDevices, and a delete puts a working copy
 * in ModifieredCollection. Changes to either list raise OnSyncData, while changes to the progress
 * or error text raise OnChanged. Tick, driven by frame time, runs the 60-second refresh.
 */
using System;
using AppOp = vim.AppOp;
using System.Collections.Generic;
using System.Threading.Tasks;
using vim;
using amazon.lib;
using static amazon.lib.RevisionControl;
using aux;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace login {

public sealed class DeviceLimitScreenModel: IDisposable {
	const float requestDevicesInterval = 60.0f;
	/// <summary>
	/// Starts at zero, so the first Tick with no request in flight asks for the list at once.
	/// </summary>
	float requestDevicesTimer = 0.0f;
	public bool IsLimitReached {
		get {
			// A missing limit counts as 0 and a missing list as empty, so before any data arrives
			// the limit reads as reached (0 <= 0).
			return (DeviceLimit ?? 0) <= (OriginalDevices.Value?.Count ?? 0);
		}
	}
	public int? DeviceLimit { get; private set; }
	private readonly IEventedProperty<IReadOnlyList<DeviceDescriptor>> OriginalDevices = new EventedProperty<IReadOnlyList<DeviceDescriptor>>();
	private readonly IEventedProperty<List<DeviceDescriptor>> ModifieredCollection = new EventedProperty<List<DeviceDescriptor>>();
	/// <summary>
	/// The working copy from a delete wins over the fetched list while it is non-null; each delete
	/// sets it back to null when it finishes.
	/// </summary>
	public IReadOnlyList<DeviceDescriptor> Devices => ModifieredCollection.Value ?? OriginalDevices.Value;
	public DeviceDescriptor SessionToDelete { get; private set; }
	public enum RequestEnum {
		ToGetSessions = 0,
		ToDeleteSession,
		ToSingIn
	}
	public RequestEnum? LastRequestType { get; private set; }
	public bool IsRetryVisible {
		get {
			return _retryAction != null;
		}
	}
	/// <summary>
	/// Holds at most one handler: the code only ever assigns it with =, never +=. IsRetryVisible is
	/// true while it is set.
	/// </summary>
	private event System.Action _retryAction;
	public void FireRetryAction() {
		_retryAction?.Invoke();
	}

	public readonly IEventedProperty<string> ProgressMessage = new EventedProperty<string>();
	public readonly IEventedProperty<string> ErrorMessage = new EventedProperty<string>();

	public DeviceLimitScreenModel() {
		OriginalDevices.OnChanged += v => OnSyncData?.Invoke();
		ModifieredCollection.OnChanged += v => OnSyncData?.Invoke();
		ProgressMessage.OnChanged += v => OnChanged?.Invoke();
		ErrorMessage.OnChanged += v => OnChanged?.Invoke();
	}

	/// <summary>
	/// Clearing all three contexts makes IsAnyRequestSent false again, which re-enables the
	/// auto-refresh and every request method's guard.
	/// </summary>
	void Reset() {
		ResetInformation();
		GetSessionsRequestContext = null;
		SessionDeleteRequestContext = null;
		SignInRequestContext = null;
		SessionToDelete = null;
	}

	/// <summary>
	/// Runs at the start of each request, so besides clearing the messages it also drops the old
	/// retry handler and any working copy left from a delete.
	/// </summary>
	void ResetInformation() {
		ProgressMessage.Value = string.Empty;
		ErrorMessage.Value = string.Empty;
		LastRequestType = null;
		_retryAction = null;
		ModifieredCollection.Value = null;
	}

	public bool IsAnyRequestSent => (GetSessionsRequestContext != null) || (SessionDeleteRequestContext != null) || (SignInRequestContext != null);
	public bool IsInteractable {
		get {
			return IsAnyRequestSent == false;
		}
	}

	public event Action OnChanged;
	public event Action OnSyncData;

	public void Dispose() {
		Reset();
	} 

	public void Tick() {
		AutoRequestDevices();
	}

	public AppOp.Context? GetSessionsRequestContext { get; private set; }
	public AppOp.Context? SessionDeleteRequestContext { get; private set; }
	public AppOp.Context? SignInRequestContext { get; private set; }

	void AutoRequestDevices() {
		// While a request is in flight the countdown is frozen, not run down.
		if (IsAnyRequestSent) {
			return;
		}
		requestDevicesTimer -= UnityEngine.Time.deltaTime;
		if (requestDevicesTimer <= 0) {
			RequestDevicesAsync();
		}
	}

	/// <summary>
	/// Results reach the view only through the evented properties and events, since the method
	/// returns nothing a caller can await.
	/// </summary>
	public async void RequestDevicesAsync() {
		if (GetSessionsRequestContext != null) {
			return;
		}
		UnityEngine.Debug.Log("------------- request sessions list");
		ResetInformation();
		ProgressMessage.Value = UserText.LoadingTheListOfYourDevices;
		// The exception handler turns a thrown error into a ResultInfo paired with null sessions,
		// so the code below also runs on failure.
		var (info, sessions) = await AppOp.Exec.App<(ResultInfo, Sessions)>("RequestSessionsAsync",
			(context) => {
				LastRequestType = RequestEnum.ToGetSessions;
				GetSessionsRequestContext = context;
				return RevisionControl.RequestSessionsAsync(context);
			},
			ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), null)
		);
		UnityEngine.Debug.Log($"got answer for RequestSessionsAsync: {info.res}, sessions count/limit: {sessions?.Lst?.Count ?? 0} / {sessions?.AppLimit}");
		int waitInMs = PlatformHelperShared.AreExtraDelaysAllowed ? 2000 : 0;
		if (waitInMs > 0) {
			await Task.Delay(waitInMs);
		}
		ProgressMessage.Value = string.Empty;
		// The countdown restarts only once the answer is in, so auto-requests are spaced 60
		// seconds after each reply, not after each send.
		requestDevicesTimer = requestDevicesInterval;
		GetSessionsRequestContext = null;
		// On a user cancel the previous list and limit stay in place.
		if (info.IsUserCancel == false) {
			var (errorMessage, retryAction) = FormErrorMessageForGetDevicesRequest(info);
			ErrorMessage.Value = errorMessage;
			_retryAction = retryAction;
			OriginalDevices.Value = FormDevicesCollection(sessions?.Lst);
			DeviceLimit = sessions?.AppLimit;
		}
	}

	public static void ShowLoginScreen() {
		SingletonShared<IPlatformSpecific>.Instance.ShowLoginScreenInSignInState();
	}

	(string, System.Action) FormErrorMessageForGetDevicesRequest(ResultInfo info) {
		var retryAction = DetermineRetryAction(info);
		var message = info.IsOk ? string.Empty : string.Format(UserText.CantLoadTheListOfYourDevices, SkipContextBase.GetReason(info.res));
		return (message, retryAction);
	}

	/// <summary>
	/// Expired or unauthorized users are sent back to the login screen, any other failure repeats
	/// the device-list request, and success gives no retry. RequestFinishLogInAsync uses this too,
	/// so a failed sign-in also gets the device-list reload as its retry.
	/// </summary>
	System.Action DetermineRetryAction(ResultInfo info) {
		if (info.IsOk) {
			return null;
		}
		if (info.res == Result.USER_EXPIRED || info.res == Result.USER_NOT_AUTHORIZED) {
			return ()=> { ShowLoginScreen(); };
		} else {
			return ()=> { RequestDevicesAsync(); };
		}
	}

	/// <summary>
	/// Keeps only sessions whose Source is "app". A null or empty input gives null, but a non-empty
	/// input with no app sessions gives an empty list.
	/// </summary>
	static IReadOnlyList<DeviceDescriptor> FormDevicesCollection(IReadOnlyCollection<Session> sessions) {
		if ((sessions != null) && (sessions.Count > 0)) {
			var collection = new List<DeviceDescriptor>(sessions.Count);
			foreach (var session in sessions) {
				if (session.Source == "app") {
					var device = new DeviceDescriptor(session);
					collection.Add(device);
				}
			}
			return SortByLastActivity(collection);
		} else {
			return null;
		}
	}

	/// <summary>
	/// Sorts in place with the newest UpdatedAt first, because negating DateTime.Compare reverses
	/// the ascending order. List.Sort is unstable, so rows with equal times may swap.
	/// </summary>
	static IReadOnlyList<DeviceDescriptor> SortByLastActivity(List<DeviceDescriptor> collection) {
		int comparision(DeviceDescriptor a, DeviceDescriptor b) {
			return DateTime.Compare(a.UpdatedAt, b.UpdatedAt) * -1;
		}
		collection.Sort(comparision);
		return collection;
	}


	/// <summary>
	/// Optimistic delete: the row is removed at once from a copy and every row is disabled. On
	/// success the copy becomes the fetched list; otherwise the copy is dropped and Devices falls
	/// back to the original. Rows are enabled again either way.
	/// </summary>
	public async void RequestDeleteDeviceAsync(DeviceDescriptor device) {
		if (SessionDeleteRequestContext != null) {
			return;
		}
		ResetInformation();
		if (Devices == null) {
			return;
		}
		ProgressMessage.Value = string.Format(UserText.Removing, device.DeviceName);
		var devices = new List<DeviceDescriptor>(Devices);
		// Remove matches by reference, since DeviceDescriptor keeps the default equality, so the
		// argument must be an instance from the current list.
		devices.Remove(device);
		ModifieredCollection.Value = devices;
		SetDevicesInteractability(false);

		var methodName = "RequestSessionDeleteAsync";
		var info = await AppOp.Exec.App<ResultInfo>(methodName,
			context => {
				LastRequestType = RequestEnum.ToDeleteSession;
				SessionDeleteRequestContext = context;
				return RevisionControl.RequestSessionDeleteAsync(context, device.DeviceId);
			},
			RevisionControl.ProcessAsyncExceptionInfo
		);
		UnityEngine.Debug.Log($"got answer for {methodName}: {info.res}, device: {device.DeviceName} / {device.DeviceId}");
		if (PlatformHelperShared.AreExtraDelaysAllowed) {
			await Task.Delay(2000);
		}
		ProgressMessage.Value = string.Empty;
		SessionDeleteRequestContext = null;
		if (info.IsUserCancel == false) {
			var errorMessage = FormErrorMessageForDeleteDeviceRequest(info);
			ErrorMessage.Value = errorMessage;
			if (info.IsOk) {
				OriginalDevices.Value = ModifieredCollection.Value;
			}
		}
		ModifieredCollection.Value = null;
		SetDevicesInteractability(true);
	}

	void SetDevicesInteractability(bool interactable) {
		if (Devices != null) {
			foreach (var d in Devices) {
				d.Interactable = interactable;
			}
		}
	}

	/// <summary>
	/// Pessimistic delete: the list stays whole while SessionToDelete marks the pending row, and
	/// the row is dropped only after a successful answer. Unlike RequestDeleteDeviceAsync, it sets
	/// no progress text and does not change row interactability.
	/// </summary>
	public async void FireSessionDeleteRequestAsync(DeviceDescriptor device) {
		if (SessionDeleteRequestContext != null) {
			return;
		}
		ResetInformation();
		if (Devices == null) {
			return;
		}
		// This snapshot, taken before the await, is what becomes the fetched list on success,
		// minus the deleted row.
		var devices = new List<DeviceDescriptor>(Devices);
		SessionToDelete = device;
		ModifieredCollection.Value = devices;

		var methodName = "RequestSessionDeleteAsync";
		var info = await AppOp.Exec.App<ResultInfo>(methodName,
			(context) => {
				LastRequestType = RequestEnum.ToDeleteSession;
				SessionDeleteRequestContext = context;
				return RevisionControl.RequestSessionDeleteAsync(context, device.DeviceId);
			},
			RevisionControl.ProcessAsyncExceptionInfo
		);
		UnityEngine.Debug.Log($"got answer for {methodName}: {info.res}, device: {device.DeviceName} / {device.DeviceId}");
		if (PlatformHelperShared.AreExtraDelaysAllowed) {
			await Task.Delay(2000);
		}
		ProgressMessage.Value = string.Empty;
		SessionDeleteRequestContext = null;
		SessionToDelete = null;
		if (info.IsUserCancel == false) {
			var errorMessage = FormErrorMessageForDeleteDeviceRequest(info);
			ErrorMessage.Value = errorMessage;
			if (info.IsOk) {
				devices.Remove(device);
				OriginalDevices.Value = devices;
			}
		}
		ModifieredCollection.Value = null;
	}

	static string FormErrorMessageForDeleteDeviceRequest(ResultInfo info) {
		if (info.IsOk) {
			return string.Empty;
		} else {
			return string.Format(UserText.CantRemoveDevice, SkipContextBase.GetReason(info.res));
		}
	}

	/// <summary>
	/// On success the current user's ticket and region are saved before successAction gets the
	/// result code. On failure the retry handler is set, and OnChanged is raised by hand because
	/// assigning the handler fires no property event. A user cancel gets no special path here.
	/// </summary>
	public async void RequestFinishLogInAsync(System.Action<Result> successAction) {
		if (SignInRequestContext != null) {
			return;
		}
		ResetInformation();
		ProgressMessage.Value = UserText.Authorization;

		var methodName = "RequestLoginFinishAsync";
		var info = await AppOp.Exec.App<ResultInfo>(methodName,
			(context) => {
				LastRequestType = RequestEnum.ToSingIn;
				SignInRequestContext = context;
				return RevisionControl.RequestLoginFinishAsync(context);
			},
			RevisionControl.ProcessAsyncExceptionInfo
		);
		UnityEngine.Debug.Log($"got answer for {methodName}: {info.res}");
		if (PlatformHelperShared.AreExtraDelaysAllowed) {
			await Task.Delay(3000);
		}
		ProgressMessage.Value = string.Empty;

		var errorMessage = FormErrorMessageForFinishLogInRequest(info);
		ErrorMessage.Value = errorMessage;
		SignInRequestContext = null;
		if (info.IsOk) {
			var user = UserInfo.CurrentUser;
			LastLoginSaver.SaveLastToken(user?.Ticket, user?.ServerRegion);

			successAction?.Invoke(info.res);
		} else {
			var retryAction = DetermineRetryAction(info);
			_retryAction = retryAction;
			OnChanged?.Invoke();
		}
	}

	static string FormErrorMessageForFinishLogInRequest(ResultInfo info) {
		if (info.IsOk) {
			return string.Empty;
		} else {
			return string.Format(UserText.CantLogIn, SkipContextBase.GetReason(info.res));
		}
	}
}

}
