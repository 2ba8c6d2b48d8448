/*
 * Shows one signed-in SharePoint site row with its organization, site name and user name. Empty
 * values show as "-". While a logout runs, the row shows a progress indicator and hides its logout
 * button. The button's width follows its text between a configured minimum and maximum, and the
 * row raises OnLogoutClick when it is pressed.
 */
using System;
using UnityEngine;
using ui.common;
using static System.String;
using iGUI;
using aux;
using static UnityEngine.Mathf;
public class SharepointProfilePanelUserElement : MonoBehaviour
{
	[SerializeField] Area holder;

	[SerializeField] Area organizationHolder;
	[SerializeField] Element organizationElem;

	[SerializeField] Area siteNameHolder;
	[SerializeField] Element siteNameElement;
	[SerializeField] Element usernameElem;

	[SerializeField] Element logoutBtn;
	[SerializeField] float logoutBtnMinWidth;
	[SerializeField] float logoutBtnMaxWidth;

	[SerializeField] Area progressIndicatorHolder;
    [SerializeField] Animatable progressIndicatorElement;

    public event Action OnLogoutClick;

    public float Height => holder.rect.height;

    void Start()
    {
		// Subscribed once per instance in Start; pooled instances keep this handler across reuse.
		logoutBtn.clickCallback += LogoutBtn_clickCallback;
    }

    void LogoutBtn_clickCallback()
    {
		OnLogoutClick?.Invoke();
    }

    GUIContent contentCache = new GUIContent();

	public void Refresh(string organization, string sitename, string username, bool isInProgress)
	{
		progressIndicatorHolder.enabled = isInProgress;
		progressIndicatorElement.OriginalState = !isInProgress;

		// The organization holder is disabled on every refresh, although its text is still set.
		organizationHolder.enabled = false;
		organizationElem.Title = IsNullOrEmpty(organization) ? "-" : organization;
		siteNameElement.Title = IsNullOrEmpty(sitename) ? "-" : sitename;
		usernameElem.Title = IsNullOrEmpty(username) ? "-" : username;

		// The width is recomputed only when the button is shown, so it always fits the current
		// site name.
		logoutBtn.enabled = !isInProgress;
		if (logoutBtn.enabled)
		{
			string logoutBtnText = string.Format(UserText.LogOutFromFormat, sitename);
			logoutBtn.setWidth(CalcLogoutBtnWidth(logoutBtnText));
			logoutBtn.Title = logoutBtnText;
		}

		holder.refreshRect();
	}

	/// <summary>
	/// Resets the row to placeholders and no progress before it goes back to the pool.
	/// </summary>
	public void Clear()
    {
		Refresh(null, null, null, false);
    }

    /// <summary>
    /// Text width plus horizontal margin and padding, clamped to the range from min to max.
    /// Example: a text width of 120 with a margin of 10 and padding of 20 gives 150, which a
    /// maximum of 140 clamps to 140.
    /// </summary>
    float CalcLogoutBtnWidth(string text)
    {
		if (IsNullOrEmpty(text))
			return logoutBtnMinWidth;

        contentCache.text = text;
        float result = logoutBtn.Style.CalcSize(contentCache).x;
        result += logoutBtn.margin.horizontal + logoutBtn.padding.horizontal;
        result = Max(logoutBtnMinWidth, result);
        result = Min(logoutBtnMaxWidth, result);

        return result;
    }
}
