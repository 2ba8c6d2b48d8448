/*
 * Drives a browser-based single sign-on: choose a license region, fetch a sign-in URL and open it,
 * then check the sign-in status. The primary constructor starts a nearest-region lookup, while the
 * secondary one, built from a license, asks for the URL at once. Each step runs inside
 * runOperationAsync, whose isAnyProcessActive flag makes the public request methods return early
 * while another step is running. Every property change is forwarded to OnChanged, and any
 * view-state change also clears the error text.
 */
using System;
using AppOp = vim.AppOp;
using System.Threading.Tasks;
using vim;
using amazon.lib;
using  aux;

namespace sso {

public sealed class SSOSignInModel: IDisposable {
	public enum ViewStateEnum {
		SignInPreparation,
		StatusChecking,
		Retry,
		RegionSelectionPage
	}
	public readonly EventedProperty<ViewStateEnum> ViewState = new EventedProperty<ViewStateEnum>(ViewStateEnum.SignInPreparation);

	public readonly EventedProperty<string> ErrorMessage = new EventedProperty<string>(string.Empty);

	private const float RESEND_CODE_BLOCKER_INTERVAL = 5.0f;
	/// <summary>
	/// Seconds left before another status check may go out; each check sets it to 5, and Tick
	/// counts it down.
	/// </summary>
	public readonly EventedProperty<float> ResendCodeBlockerTimer = new EventedProperty<float>(0);

	private const string NORTH_AMERICA_REGION_ID = "us-east-1";
	public readonly ServerNodes Regions;
	/// <summary>
	/// Holds the North America id until the nearest-region lookup answers, and falls back to it on
	/// failure.
	/// </summary>
	public readonly IEventedProperty<string> LicenseRegionId = new EventedProperty<string>(NORTH_AMERICA_REGION_ID);
	public ServerNode LicenseRegion {
		get {
			return FindRegion(LicenseRegionId.Value);
		}
	}
	public readonly bool PrimaryAuthentication = true;
	private readonly UserInfo.License? secondaryAuthenticationLisence;

	public enum RequestTypeEnum {
		None = -1,
		NearestLicenseRegion,
		WebUrl,
		SignInStatus,
	}
	public readonly EventedProperty<RequestTypeEnum> RequestType = new EventedProperty<RequestTypeEnum>(RequestTypeEnum.None);

	bool isAnyProcessActive = false;

	public SSOSignInModel(ServerNodes regions) : this() {
		PrimaryAuthentication = true;
		Regions = regions;
		ViewState.Value = ViewStateEnum.SignInPreparation;
		// The lookup task is already running when runOperationAsync receives it. On a new model
		// the flag is false, so the task is awaited and the model counts as busy until it ends.
		_ = runOperationAsync(RequestNearestLicenceRegionAsync()).HandleExceptions();
	}

	///<summary>Secondary authentication</summary>
	public SSOSignInModel(UserInfo.License? license) : this() {
		PrimaryAuthentication = false;
		secondaryAuthenticationLisence = license;
		ViewState.Value = ViewStateEnum.SignInPreparation;
		// Secondary sign-in skips the region lookup because the URL request uses the license
		// instead.
		RequestSignInUrl();
	}

	private SSOSignInModel() {
		// Any page change wipes the error text, so a message does not carry over to the next
		// state.
		ViewState.OnChanged += (value) => { ErrorMessage.Value = string.Empty; };
		ViewState.OnChanged += (value) => { FireOnChanged(); };
		ErrorMessage.OnChanged += (value) => { FireOnChanged(); };
		ResendCodeBlockerTimer.OnChanged += (value) => { FireOnChanged(); };
		LicenseRegionId.OnChanged += (value) => { FireOnChanged(); };
		RequestType.OnChanged += (value) => { FireOnChanged(); };
	}

	public void Dispose() {
		ResetInformation();
		isAnyProcessActive = false;
	}

	void ResetInformation() {
		ErrorMessage.Value = string.Empty;
	}

	public bool IsAnyProcessActive {
		get {
			return isAnyProcessActive;
		}
	}

	/// <summary>
	/// While another operation is active, the given task is neither awaited nor observed. Otherwise
	/// any exception is logged, not rethrown, and the flag is cleared and OnChanged raised whether
	/// the task succeeded or failed.
	/// </summary>
	async Task runOperationAsync(Task task) {
		if (IsAnyProcessActive == false) {
			isAnyProcessActive = true;
			try {
				await task;
			} catch (Exception e) {
				UnityEngine.Debug.LogException(e);
			}
			isAnyProcessActive = false;
			FireOnChanged();
		}
	}

	public static bool IsBuiltInBrowser => UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer;

	/// <summary>
	/// An unknown id or a missing node list falls back to Regions.auto; a null Regions gives null.
	/// </summary>
	ServerNode FindRegion(string id) {
		ServerNode node = Regions?.all_nodes?.Find(node => node.id == id);
		node ??= Regions?.auto;
		return node;
	}

	async Task RequestNearestLicenceRegionAsync() {
		ResetInformation();
		RequestType.Value = RequestTypeEnum.NearestLicenseRegion;
		if (PlatformHelperShared.AreExtraDelaysAllowed) {
			await Task.Delay(1000);
		}
		// A thrown error yields the North America id together with the failure info.
		var (info, regionId) = await AppOp.Exec.App<(ResultInfo, string)>("GetNearestRegionIdAsync",
			Web.GetNearestRegionIdAsync,
			ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), NORTH_AMERICA_REGION_ID)
		);
		UnityEngine.Debug.Log($"Web.GetNearestRegionIdAsync returned: {info.res}, {info.info}, regionId: {regionId}");
		if (!info.IsUserCancel) {
			// Any failure, whatever id came back, selects North America and shows the error. A
			// user cancel keeps the current region and raises OnCanceled.
			if (!info.IsOk) {
				regionId = NORTH_AMERICA_REGION_ID;
				ErrorHandler(info);
			}
			LicenseRegionId.Value = regionId;
		} else {
			FireOnCanceled();
		}
	}

	public void RequestSignInUrl() {
		if (IsAnyProcessActive) {
			return;
		}
		_ = runOperationAsync(RequestSignInUrlAsync()).HandleExceptions();
	}

	async Task RequestSignInUrlAsync() {
		ResetInformation();
		this.RequestType.Value = RequestTypeEnum.WebUrl;
		if (PlatformHelperShared.AreExtraDelaysAllowed) {
			await Task.Delay(2000);
		}
		var (info, url) = await AppOp.Exec.App<(ResultInfo, string)>("RequestSSOUrl",
			RequestSSOUrl,
			ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), string.Empty)
		);
		if (!info.IsUserCancel) {
			UnityEngine.Debug.Log($"RevisionControl.Sso###InitAsync returned: {info.res}, {info.info}, web url {url}");
			if (info.IsOk) {
				ViewState.Value = ViewStateEnum.StatusChecking;
				UnityHelpersShared.OpenURL(url);
			} else {
				ErrorHandler(info);
			}
		} else {
			FireOnCanceled();
		}
	}

	/// <summary>
	/// Secondary sign-in sends the stored license; primary sign-in sends the region that FindRegion
	/// resolves from LicenseRegionId.
	/// </summary>
	Task<(ResultInfo, string)> RequestSSOUrl(AppOp.Context context) {
		if (!PrimaryAuthentication) {
			return RevisionControl.RequestSsoLicenseInitAsync(context, secondaryAuthenticationLisence);
		} else {
			return RevisionControl.RequestSsoInitAsync(context, LicenseRegion);
		}
	}

	public void RequestSignInStatus(System.Action<Result> successAction) {
		if (IsAnyProcessActive) {
			return;
		}
		_ = runOperationAsync(RequestSignInStatusAsync(successAction)).HandleExceptions();
	}

	async Task RequestSignInStatusAsync(System.Action<Result> successAction) {
		ResetInformation();
		this.RequestType.Value = RequestTypeEnum.SignInStatus;
		// First waits out the remaining blocker time (2.5 s left gives 2500 ms), then restarts the
		// 5-second blocker before sending the check.
		int waitInMs = (int)(1000f * ResendCodeBlockerTimer.Value);
		if (waitInMs > 0) {
			await Task.Delay(waitInMs);
		}
		ResendCodeBlockerTimer.Value = RESEND_CODE_BLOCKER_INTERVAL;
		var result = await AppOp.Exec.App<ResultInfo>("RequestCheckTask",
			RequestCheckTask,
			RevisionControl.ProcessAsyncExceptionInfo
		);
		if (PlatformHelperShared.AreExtraDelaysAllowed) {
			await Task.Delay(2000);
		}
		if (!result.IsUserCancel) {
			UnityEngine.Debug.Log($"RevisionControl.Sso###CheckAsync returned: {result.res}, {result.info}");
			// With the built-in iOS browser, a connection error moves to the Retry page. That
			// change clears the error text, but ErrorHandler below sets it again.
			if (IsBuiltInBrowser && result.res == Result.CONNECTION_ERROR) {
				ViewState.Value = ViewStateEnum.Retry;
			}
			// A reached device limit counts as signed in: licenses are refreshed and successAction
			// receives that code.
			if (result.IsOk || result.res == Result.DEVICE_LIMIT_REACHED) {
				_ = licenses.LicensesHelper.Instance.RequestLicensesWithDelayAsync(0).HandleExceptions();
				successAction?.Invoke(result.res);
			} else {
				ErrorHandler(result);
			}
		} else {
			FireOnCanceled();
		}
	}

	Task<ResultInfo> RequestCheckTask(AppOp.Context context) {
		if (!PrimaryAuthentication) {
			return RevisionControl.RequestSsoLicenseCheckAsync(context);
		} else {
			return RevisionControl.RequestSsoCheckAsync(context);
		}
	}

	/// <summary>
	/// Primary sign-in returns to SignInPreparation, whose text asks for a region; secondary
	/// sign-in requests a new URL at once.
	/// </summary>
	public void RequestRetry() {
		if (PrimaryAuthentication) {
			ViewState.Value = ViewStateEnum.SignInPreparation;
		} else {
			RequestSignInUrl();
		}
	}

	public event Action OnCanceled;
	void FireOnCanceled() {
		OnCanceled?.Invoke();
	}

	public event Action OnChanged;
	void FireOnChanged() {
		OnChanged?.Invoke();
	}

	public void Tick() {
		// Counts down by frame time and pins the value to 0 once it is at or below zero. For
		// example, 0.01 with a 0.016 s frame gives -0.006, which the next Tick turns into 0. A
		// negative value still means no wait in the status check.
		ResendCodeBlockerTimer.Value = ResendCodeBlockerTimer.Value <= 0 ? 0 : ResendCodeBlockerTimer.Value -= UnityEngine.Time.deltaTime;
	}

	void ErrorHandler(ResultInfo info) {
		var text = error2string(info);
		ErrorMessage.Value = text;
	}

	string error2string(ResultInfo info) {
		switch (info.res) {
			case Result.USER_PASSWORD_INCORRECT:
			case Result.NEW_PASSWORD_INCORRECT:
				return SkipContextBase.GetReason(info.res);
			case Result.INVALID_REGION:
				return info.info;
			case Result.CONNECTION_ERROR:
				return UserText.GetLocalizedString("Please complete all authentication steps in the browser first");
			case Result.USER_CANCEL:
				return string.Empty;
			default:
				// Only this default case passes the whole ResultInfo to GetReason; the cases above
				// pass just the code or use the info text.
				var reason = SkipContextBase.GetReason(info);
				return string.Format(UserText.GetLocalizedString("Operation failed: {0}"), reason);
		}
	}

	public string InformationText {
		get {
			// Only the preparation and status-checking pages have text; Retry and
			// RegionSelectionPage return empty. Secondary sign-in never asks for a region, so its
			// preparation text refers to the URL request.
			switch (ViewState.Value) {
				case ViewStateEnum.SignInPreparation:
					if (!PrimaryAuthentication) {
						return UserText.GetLocalizedString("SSO.Requesting.WebUrl");
					}
					return UserText.GetLocalizedString("Please select the region of your Evvirel license. It is listed in your license invitation or project invitation email");
				case ViewStateEnum.StatusChecking:
					if (IsBuiltInBrowser) {
						return UserText.GetLocalizedString("Press \"Continue\" to complete additional authentication.");
					}
					return UserText.GetLocalizedString("A browser window should have opened right now. Please complete additional authentication in the browser. Once completed, return back to the app and click \"Continue\".");
				default:
					return string.Empty;
			}
		}
	}
}

}
