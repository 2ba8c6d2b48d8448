/*
 * Lists each SharePoint site login as its own row with a logout button, plus a button to sign in
 * to another site. Fetch compares the service's login list with the current rows and rebuilds
 * them, raising a change, only when they differ. Repaint respawns every row view from the pool,
 * then resizes the panel to a fixed height plus the rows and the estimated description height.
 * UserWrapper pairs one login record with its pooled view and forwards the view's logout clicks to
 * the panel.
 */
using amazon.lib;
using amazon.lib.CDE;
using aux;
using integration.sharepoint;
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;
using static aux.NetworkHelper;
using static UnityEngine.Mathf;

public sealed class SharepointProfilePanelController : BaseIntegrationProfilePanelController
{
	[SerializeField] float staticHeight;

	[Header("Action group")]
	[SerializeField] Element loginElement;

	[Header("User info")]
	[SerializeField] SharepointProfilePanelUserElementPooler userElementPooler;
	List<UserWrapper> userElements = new List<UserWrapper>();

	[Header("Info group")]
	[SerializeField] Element titleElement;
	[SerializeField] Element descriptionElement;

	public bool IsVisible => iGUIHelper.IsVisible(holder);

	/// <summary>
	/// The panel counts as logged in whenever at least one site row exists.
	/// </summary>
	public override bool IsLoggedInVisualState => userElements.Count > 0;

	IEnterSharepointURLScreen enterURLScreen => SharepointHelper.enterUrlScreen;

	static GUIContent contentCache = new GUIContent();

	public override void Fetch()
	{
		List<CDEBase.LoginInfo> userDatas = SharePoint.Instance.UserLogins;
		// Rows are rebuilt only on a mismatch, so unchanged data raises no change event.
		if (!CheckUserElementsMatchData(userDatas))
		{
			RebuildUserElementsList(userDatas);
			FireOnChanged();
		}
	}

	public override void Repaint()
	{
		RepaintUserElementsList();

		var loginTitle = userElements.Count > 0 ? UserText.LoginToNewSite : UserText.LogIn;
		loginElement.Title = loginTitle;

		titleElement.Title = UserText.SharepointTitle;
		descriptionElement.Title = UserText.SharepointDescription;

		RefreshHeightByElements();
	}

	protected override void Subscribe()
	{
		SharePoint.Instance.OnLoggedIn += Fetch;
		SharePoint.Instance.OnLoggedOut += Fetch;
		loginElement.clickCallback += LoginElement_clickCallback;
	}

	protected override void Unsubscribe()
	{
		SharePoint.Instance.OnLoggedIn -= Fetch;
		SharePoint.Instance.OnLoggedOut -= Fetch;
		loginElement.clickCallback -= LoginElement_clickCallback;
	}

	void LoginElement_clickCallback()
	{
		enterURLScreen.TryLogIn();
	}

	/// <summary>
	/// After confirmation the row shows its loading state and the logout is requested for that
	/// row's host. On failure the loading state is cleared and the error traced; on success Fetch
	/// rebuilds the list from the service.
	/// </summary>
	void Wrapper_OnLogoutClick(UserWrapper wrapper)
	{
		var userData = wrapper.data;

		Action<ResultInfo> logoutCallback = info =>
		{
			if (!info.IsSucceeded)
			{
				wrapper.ShowIsLoading(false);
				aux.Trace.Error(info.res.ToMessage(info.info));
				return;
			}

			Fetch();
		};

		Action<bool> confirmationCallback = isConfirmed =>
		{
			if (!isConfirmed)
				return;

			wrapper.ShowIsLoading(true);
			SharePoint.Instance.RequestLoggedOut(logoutCallback, userData.HostName);
		};

		string message = string.Format(UserText.AreYouSureYouWantToLogOutFromSharepointSiteFormat, userData.ResourceTitle);
		IMessageBoxPopup msgBoxPopup = SingletonShared<IMessageBoxPopup>.Instance;
		msgBoxPopup.ShowConfirmation(message, UserText.LogOut, UserText.Cancel, confirmationCallback);
	}

	/// <summary>
	/// Old rows are unhooked and their views returned to the pool before the list is cleared; a
	/// null list leaves no rows.
	/// </summary>
	void RebuildUserElementsList(List<CDEBase.LoginInfo> userDatas)
	{
		foreach (var element in userElements)
		{
			element.OnLogoutClick -= Wrapper_OnLogoutClick;
			element.Release();
		}
		userElements.Clear();

		if (userDatas != null)
		{
			foreach (var data in userDatas)
			{
				var element = new UserWrapper(data, userElementPooler);
				element.OnLogoutClick += Wrapper_OnLogoutClick;

				userElements.Add(element);
			}
		}
	}

	/// <summary>
	/// Each repaint returns the old view and spawns a fresh one; Release does nothing for a row
	/// that has no view yet.
	/// </summary>
	void RepaintUserElementsList()
	{
		foreach (var element in userElements)
		{
			element.Release();
			element.Spawn();
		}
	}

	/// <summary>
	/// The comparison depends on order: the same logins in another order count as a mismatch. A
	/// null list counts as zero, so two rows against one login returns false before the loop.
	/// </summary>
	bool CheckUserElementsMatchData(List<CDEBase.LoginInfo> userDatas)
	{
		var count = userDatas?.Count ?? 0;
		var elementsCount = userElements.Count;

		if (count != elementsCount)
			return false;

		for (int i = 0; i < elementsCount; i++)
		{
			var element = userElements[i];
			var data = userDatas[i];

			if (element.data.UserLogin != data.UserLogin ||
				element.data.HostName != data.HostName)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Example: a static height of 100, two rows of 40 and a description of 30 give a panel height
	/// of 210.
	/// </summary>
	void RefreshHeightByElements()
	{
		var userInfoElementsHeight = staticHeight;

		foreach (var element in userElements)
			userInfoElementsHeight += element.Height;

		userInfoElementsHeight += GetEstimateDescriptionHeight();

		holder.setHeight(userInfoElementsHeight);
		holder.refreshRect();
	}

	float GetEstimateDescriptionHeight()
	{
		// The GUIContent is static and reused for every measurement.
		contentCache.text = descriptionElement.Title;
		float width = descriptionElement.rect.width;
		return descriptionElement.Style.CalcHeight(contentCache, width);
	}

	class UserWrapper
	{
		public event Action<UserWrapper> OnLogoutClick;

		public CDEBase.LoginInfo data { get; }
		SharepointProfilePanelUserElementPooler pooler;
		SharepointProfilePanelUserElement view;

		/// <summary>
		/// A row without a spawned view adds nothing to the panel height.
		/// </summary>
		public float Height => view?.Height ?? 0;

		public UserWrapper(CDEBase.LoginInfo data, SharepointProfilePanelUserElementPooler pooler)
		{
			this.data = data;
			this.pooler = pooler;
		}

		public void Spawn()
		{
			view = pooler.Spawn();
			view.Refresh(data.CompanyName, data.ResourceTitle, data.UserLogin, false);
			view.OnLogoutClick += View_OnLogoutClick;
		}

		public void ShowIsLoading(bool isLoading)
		{
			if (view != null)
			{
				view.Refresh(data.CompanyName, data.ResourceTitle, data.UserLogin, isLoading);
			}
		}

		/// <summary>
		/// The click handler is removed before recycling, so a reused view cannot call back this
		/// wrapper.
		/// </summary>
		public void Release()
		{
			if (view != null)
			{
				view.OnLogoutClick -= View_OnLogoutClick;
				view.Clear();

				pooler.Release(view);
				view = null;
			}
		}

		void View_OnLogoutClick()
		{
			OnLogoutClick?.Invoke(this);
		}
	}
}
