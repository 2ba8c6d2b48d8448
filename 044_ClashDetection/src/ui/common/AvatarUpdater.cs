/*
 * Keeps an avatar element in step with the account. Its image follows the account avatar, its
 * tooltip shows the signed-in user's full name or a localized "Log In" prompt, and an optional
 * toggle shows whether the web connection is online. Start pushes the current values and
 * subscribes to connection and login events, and OnDestroy removes those handlers. The
 * avatar-change handler is attached in OnEnable and removed in OnDisable instead, so a disabled
 * component ignores avatar changes.
 */
using iGUI;
using services;
using System;
using aux;
using Object = UnityEngine.Object;
using UnityEngine;
using amazon.lib;
using vim;

namespace ui.common
{
	[RequireComponent(typeof(Element))]
	public sealed class AvatarUpdater : MonoBehaviour
	{
		[SerializeField] ToggleButton onlineIndicator;
		
		Element avatar;

		void Awake()
		{
			avatar = GetComponent<Element>();
		}

		void Start()
		{
			UpdateAvatar(Singleton<AccountController>.Instance.Avatar);

			Web.OnConnectionChanged += HandleOnConnectionChanged;
			if (onlineIndicator!= null)
				HandleOnConnectionChanged(Web.LastConnected);
			RevisionControl.OnCurrentUserLogin += HandleOnUserChanged;
			RevisionControl.OnCurrentUserLogout += HandleOnUserLogout;
			HandleOnUserChanged();
		}

		private void HandleOnUserChanged()
		{
			if (UserInfo.CurrentUser == null)
			{
				avatar.Tooltip = Localization.LocalizationImpl.Instance.Localize("Log In", avatar.FullName);
			}
			else
			{
				avatar.Tooltip = UserInfo.CurrentUser.FullName;
			}
		}

		/// <summary>
		/// The logout error flag is ignored; the tooltip is refreshed the same way as on login.
		/// </summary>
		private void HandleOnUserLogout(bool errorHappend) => HandleOnUserChanged();

		private void HandleOnConnectionChanged(bool online)
		{
			if (onlineIndicator != null)
				onlineIndicator.CurrentState = online ? 1 : 0;
		}

		void OnEnable()
		{
			if (Singleton<AccountController>.Instance != null)
				Singleton<AccountController>.Instance.AvatarWasChanged += UpdateAvatar;
		}

		void OnDisable()
		{
			if (Singleton<AccountController>.Instance != null)
				Singleton<AccountController>.Instance.AvatarWasChanged -= UpdateAvatar;
		}

		void OnDestroy()
		{
			Web.OnConnectionChanged -= HandleOnConnectionChanged;
			RevisionControl.OnCurrentUserLogin -= HandleOnUserChanged;
			RevisionControl.OnCurrentUserLogout -= HandleOnUserLogout;
		}

		/// <summary>
		/// Releases the old texture in TextureCache before taking the new one, so each displayed
		/// image is counted once. A texture that is not a Texture2D becomes null and is not
		/// counted.
		/// </summary>
		void UpdateAvatar(Texture image)
		{
            if (avatar.Image != null)
                TextureCache.UnUse(avatar.Image);
			avatar.Image = image as Texture2D;

			if (avatar.Image != null)
                TextureCache.Use(avatar.Image);
        }
	}
}
