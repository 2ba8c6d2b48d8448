/*
 * Shows a list of team users that can be filtered by name or email and from which one user is
 * picked. RefreshModel rebuilds the models from a user list and keeps the previous selection when
 * the same user object is still present. Selection changes are reported through
 * OnSelectedUserWasChanged, but only when the email actually differs. User clicks also raise
 * OnUserWasPicked.
 */
using System;
using System.Collections.Generic;
using aux;
using ralveto;
using TeamUser = ralveto.Project.TeamUser;

public sealed class FilteredScrollUserPicker : FilteredScroll<PickUserListBuilder, PickUserModel, PickUserView>
{
	private sealed class TeamItemSearchRequest : SearchRequest5<PickUserModel>
	{
		public override Boolean MatchFilter(PickUserModel item)
		{
			// An empty request matches all. Users with no data, or with neither a first name nor
			// an email, are excluded. Otherwise the pattern is tried against the full name and
			// then the email.
			if (String.IsNullOrEmpty(StringRequest))
			{
				return true;
			}
			if (item.user == null || (String.IsNullOrEmpty(item.user.FirstName) && String.IsNullOrEmpty(item.user.EMail)))
			{
				return false;
			}
			if (wildcardRegex.IsMatch(item.user.FullName))
			{
				return true;
			}
			if (wildcardRegex.IsMatch(item.user.EMail))
			{
				return true;
			}
			return false;
		}

		public TeamItemSearchRequest(SimpleFilterViewImpl5 view, Int32 orderId = 0)
			: base(view, orderId)
		{ }
	}

	private PickUserModel _selectedUser;

	public Action<TeamUser> OnSelectedUserWasChanged;

	public Action<TeamUser> OnUserWasPicked;

	public PickUserModel SelectedUser
	{
		get
		{
			return _selectedUser;
		}
		// The previous and new emails are compared with AccountController.EmailsAreEqual.
		// Switching between two models with equal emails updates the selected flags but raises no
		// event. Clearing the selection compares an email against String.Empty.
		private set
		{
			if (_selectedUser == value)
			{
				return;
			}
			String beforeChange = (_selectedUser != null) ? _selectedUser.user.EMail : String.Empty;
			_selectedUser?.ToggleSelected(false);
			_selectedUser = value;
			_selectedUser?.ToggleSelected(true);
			String afterChange = (_selectedUser != null) ? _selectedUser.user.EMail : String.Empty;
			if (OnSelectedUserWasChanged != null && !services.AccountController.EmailsAreEqual(beforeChange, afterChange))
			{
				OnSelectedUserWasChanged(_selectedUser?.user);
			}
		}
	}

	public void Select(TeamUser user)
	{
		// The user is looked up by email, not by reference. A null user, or an email with no
		// match, clears the selection.
		SelectedUser = ((user == null) ? null : items.Find((PickUserModel m) => services.AccountController.EmailsAreEqual(m.user.EMail, user.EMail)));
	}

	public override void Init()
	{
		base.Init();
		ConnectRequest(new TeamItemSearchRequest(filterInput));
	}

	public void ResetModel()
	{
		Release();
		SelectedUser = null;
		items.Clear();
		filterInput.Clear();
		listBuilder.SetTopOffsetNow(0f);
	}

	public void Release()
	{
		listBuilder.Release();
	}

	public void RefreshModel(List<TeamUser> userlist)
	{
		// The previous user object is captured before the models are released, so it can be
		// matched by reference against the new list.
		TeamUser prevSelecetedUser = SelectedUser?.user;
		items.ForEach(delegate(PickUserModel it)
		{
			it.Release();
		});
		items.Clear();
		// This sorts the caller's list in place. Null users go last, and the rest are ordered by
		// full name, or email when the name is missing, using EmailComparer.
		userlist.Sort(delegate(TeamUser x, TeamUser y)
		{
			if (x == null && y == null)
			{
				return 0;
			}
			if (x == null)
			{
				return 1;
			}
			if (y == null)
			{
				return -1;
			}
			String xFullName = TypeHelperShared.FullNameOrEmail(x);
			String yFullName = TypeHelperShared.FullNameOrEmail(y);
			return services.AccountController.EmailComparer.Compare(xFullName, yFullName);
		});
		for (Int32 i = 0; i < userlist.Count; i++)
		{
			PickUserModel newitem = new PickUserModel(userlist[i]);
			newitem.Click += delegate
			{
				SelectedUser = newitem;
				OnUserWasPicked?.Invoke(SelectedUser?.user);
			};
			newitem.isFiltered = !filter.PassFilter(newitem);
			items.Add(newitem);
			if (prevSelecetedUser == userlist[i])
			{
				SelectedUser = newitem;
			}
		}
		// If no new item matched, SelectedUser still points at a released model that is not in
		// items, so the selection is cleared here.
		if (SelectedUser != null && !items.Contains(SelectedUser))
		{
			SelectedUser = null;
		}
		FireRequestToRefresh();
	}

	public void FireRequestToRefresh()
	{
		listBuilder.SetDirty();
	}
}
