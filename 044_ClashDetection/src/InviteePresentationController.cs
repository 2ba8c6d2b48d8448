/*
 * Connects one team user to an InviteeView row. The row shows the full name with the email as a
 * tooltip, or just the email when there is no name. The row is placed at a given sibling index,
 * and its delete button is reported through OnDeleteWasClicked. Each refresh clears the view's
 * listeners before adding its own, so repeated refreshes do not stack delete handlers.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TeamUser = ralveto.Project.TeamUser;

public class InviteePresentationController : ViewModelBase<InviteeView>
{
	private TeamUser _rawData;

	private Int32 _siblingIndex;

	public InviteePresentationController(TeamUser model, Int32 siblingIndex)
	{
		// The sibling index is set before RawData because the RawData setter calls RefreshView,
		// which reads SiblingIndex.
		_siblingIndex = siblingIndex;
		RawData = model;
	}

	public TeamUser RawData
	{
		get
		{
			return _rawData;
		}
		set
		{
			if (_rawData == value)
			{
				return;
			}
			_rawData = value;
			RefreshView();
		}
	}

	protected override void RefreshView()
	{
		// Without a bound view there is nothing to update.
		if (View == null)
		{
			return;
		}
		View.ResetEvents();
		View.AddOnDeleteWasClickedAction(FireOnDeleteWasClicked);
		View.transform.SetSiblingIndex(SiblingIndex);
		String title;
		String tooltip = "";
		// A user with an empty full name shows the email as the title and gets an empty tooltip.
		if (TypeHelperShared.IsFullNameEmpty(RawData))
		{
			title = RawData.EMail;
		}
		else
		{
			title = RawData.FullName;
			tooltip = RawData.EMail;
		}
		View.Refresh(title, tooltip);
	}

	public Int32 SiblingIndex
	{
		get
		{
			return _siblingIndex;
		}
		set
		{
			if (_siblingIndex == value)
			{
				return;
			}
			_siblingIndex = value;
			if (View != null)
			{
				View.transform.SetSiblingIndex(_siblingIndex);
			}
		}
	}

	public event Action<InviteePresentationController> OnDeleteWasClicked;

	private void FireOnDeleteWasClicked()
	{
		OnDeleteWasClicked?.Invoke(this);
	}
}

public class InviteeView : MonoBehaviour, IView5
{
	[SerializeField]
	private Button deleteElement;

	[SerializeField]
	private ZText titleElement;

	[SerializeField]
	private StaticTooltip emailTootip;

	public void AddOnDeleteWasClickedAction(UnityAction action)
	{
		deleteElement.onClick.AddListener(action);
	}

	/// <summary>
	/// Reports false, unlike the list item views in this document.
	/// </summary>
	public bool reparentOnRecycle => false;

	public void ResetEvents()
	{
		deleteElement.onClick.RemoveAllListeners();
	}

	public void Repaint(Single y)
	{
	}

	public void Refresh(String inviteeName, String tooltip)
	{
		gameObject.name = $"invitee: {inviteeName}";
		emailTootip.SetText(tooltip);
		titleElement.text = inviteeName;
	}
}
