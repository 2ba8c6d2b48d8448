/*
 * Tracks the signed-in user's license state as a flags value and asks the revision-control service
 * for licenses when a user logs in or a web connection comes up. Start subscribes those handlers
 * and also starts a delayed request if a user is already logged in with no state set.
 * RequestLicensesWithDelayAsync lets only one request run at a time, waits, and then
 * RequestLicenses marks the state as verifying, awaits the update on the UI context and sets Valid
 * or Invalid. Each real change of LicenseState is logged and passed to OnLicenseStateWasChanged
 * with the old and new values.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using ui6.windows;
using ui6;
using UnityEngine;
using vim;
using vim.AppOp;
using Object = System.Object;

namespace licenses
{
	public sealed class LicensesHelper : MonoBehaviour
	{
		#region Fields

		private const int licensesRequestTimeDelay = 500;

		public static LicensesHelper Instance
		{
			get => Singleton<LicensesHelper>.Instance;
		}

		private void Start()
		{
			// Starts as INTERNAL_ERROR, so it reads as not OK until a request has completed.
			LastRequestResult = Result.INTERNAL_ERROR;

			RevisionControl.OnCurrentUserLogin += OnCurrentUserLogin;
			Web.OnConnectionEstablished += OnConnectionEstablished;

			void OnCurrentUserLogin()
			{
				TaskExtensions.HandleExceptions(RequestLicensesWithDelayAsync(0));
			}

			void OnConnectionEstablished()
			{
				TaskExtensions.HandleExceptions(RequestLicensesWithDelayAsync(licensesRequestTimeDelay));
			}
			// Covers a user who logged in before these handlers were subscribed; Uninitialized is
			// 0, meaning no request has set the state yet.
			if (UserInfo.IsLogin && LicenseState == LicenseStateEnum.Uninitialized)
			{
				TaskExtensions.HandleExceptions(RequestLicensesWithDelayAsync(licensesRequestTimeDelay));
			}
		}

		#endregion

		public void Initialize()
		{
		}

		public Result LastRequestResult { get; private set; }

		private LicenseStateEnum _licenseState;

		public LicenseStateEnum LicenseState
		{
			get => _licenseState;
			set
			{
				// Equal values return here, so listeners hear only actual transitions.
				if (_licenseState == value)
				{
					return;
				}

				var oldValue = _licenseState;
				_licenseState = value;
				var newValue = _licenseState;

				if (oldValue == newValue)
				{
					return;
				}

				var emailPresentation =
					UserInfo.IsLogin ? $"{UserInfo.CurrentUser.FullName} (email: {UserInfo.CurrentUser.EMail})" : "null";
				Debug.LogFormat("license was changed: {0} => {1}\nfor user: {2}", oldValue, newValue, emailPresentation);
				OnLicenseStateWasChanged?.Invoke(oldValue, newValue);
			}
		}

		public event Action<LicenseStateEnum, LicenseStateEnum> OnLicenseStateWasChanged;

		#region Methods

		public bool DoesUserHaveAValidLicense
		{
			get => LicenseState.HasInt(LicenseStateEnum.Valid);
		}

		private async Task RequestLicenses()
		{
			if (UserInfo.IsLogin)
			{
				var user = UserInfo.CurrentUser;
				LogAfterAppStarts.Log($"request licenses\nfor user: {user.FullName}, email: {user.EMail}");
				// OR keeps the bits already set, so Valid (4) becomes 5 while verifying; the plain
				// assignment after the request replaces the whole value, which clears IsVerifying.
				LicenseState |= LicenseStateEnum.IsVerifying;
				var result = await Exec.App("Request licenses",
				                            RevisionControl.UpdateUserLicensesAsync,
				                            RevisionControl.ProcessAsyncExceptionInfo);
				await AsyncUtil.SynchronizationContextUI;
				// If the user changed or logged out while awaiting, the result belongs to someone
				// else and no state is written.
				if (user != UserInfo.CurrentUser)
				{
					return;
				}
				var resultString = nameof(RevisionControl.UpdateUserLicensesAsync);
				if (result.IsOk)
				{
					LogAfterAppStarts.Log($"{resultString} SUCCESSFULLY ended");
				}
				else
				{
					LogAfterAppStarts.Log($"{resultString} FAILED, result: {result.ToString()}");
				}

				// A successful request is still judged by the stored licenses, so OK needs a
				// usable license; on failure the request's own code is kept.
				LastRequestResult = result.IsOk ? CheckLicensesToCollaborate : result.res;
				LicenseState = LastRequestResult == Result.OK ? LicenseStateEnum.Valid : LicenseStateEnum.Invalid;
			}
			else
			{
				// With no user logged in the state drops to 0, so DoesUserHaveAValidLicense reads
				// false.
				LicenseState = LicenseStateEnum.Uninitialized;
			}
		}

		private bool requestLicensesWasSent;

		public async Task RequestLicensesWithDelayAsync(int milisecondsDelay)
		{
			// A call made while a request is pending, even during its delay, returns at once
			// without queueing, so a login and a connection event close together yield one
			// request.
			if (requestLicensesWasSent)
			{
				return;
			}
			requestLicensesWasSent = true;
			await RequestLicensesWithDelayImpl(milisecondsDelay);
			requestLicensesWasSent = false;
		}

		private async Task RequestLicensesWithDelayImpl(int milisecondsDelay)
		{
			await Task.Delay(milisecondsDelay);
			await RequestLicenses();
		}

		[Flags]
		public enum LicenseStateEnum
		{
			/// <summary>
			/// Zero plus three single bits, so IsVerifying can be combined with Valid or Invalid.
			/// </summary>
			Uninitialized = 0,
			IsVerifying = 0x1,
			Invalid = 0x2,
			Valid = 0x4
		}
		#endregion

		public static Result CheckLicensesToCollaborate
		{
			get
			{
				// INVALID_ARG covers both no current user and no license list.
				var licenses = UserInfo.CurrentUser?.GetLicenses();
				if (licenses == null)
				{
					return Result.INVALID_ARG;
				}

				foreach (var license in licenses)
				{
					// The first license that is not frozen and has a role at or above GUEST yields
					// OK; an empty list reaches LICENSE_IS_NOT_VALID.
					if (license.frozen == false && license.role >= UserInfo.UserRole.GUEST)
					{
						return Result.OK;
					}
				}
				return Result.LICENSE_IS_NOT_VALID;
			}
		}
		public static bool DoesAuthenticationNeed
		{
			get
			{
				var licenses = UserInfo.CurrentUser?.GetLicenses();
				if (licenses == null)
				{
					return false;
				}
				foreach (var license in licenses)
				{
					// Frozen licenses are ignored; any other license without valid auth makes this
					// true, and a missing or empty list gives false.
					if (!license.isValidAuth && !license.frozen)
					{
						return true;
					}
				}
				return false;
			}
		}

		public static string LicenseName(int licenseId)
		{
			// Gives the name of the first license whose id matches, or an empty string when there
			// is no user, no list or no match.
			var licenses = UserInfo.CurrentUser?.GetLicenses();
			if (licenses == null)
				return String.Empty;

			foreach (var license in licenses)
				if (license.id == licenseId)
					return license.name;
			return String.Empty;
		}
	}
}
