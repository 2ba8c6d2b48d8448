/*
 * Defines the model for one row in the user picker. It holds a user and a selected flag. On each
 * change it refreshes its bound view and wires the view's button to its Click event.
 */
using System;
using ralveto;
using TeamUser = ralveto.Project.TeamUser;

public class PickUserListBuilder : ReusableItemController5<PickUserModel, PickUserView>
{}

public class PickUserModel : ViewModelBase<PickUserView>
{
	public TeamUser user;

	public event Action Click = delegate { };

	private Boolean selected;

	public PickUserModel(TeamUser user)
	{
		Refresh(user);
	}

	public void Refresh(TeamUser user)
	{
		this.user = user;
		RefreshView();
	}

	public void ToggleSelected(Boolean select)
	{
		selected = select;
		RefreshView();
	}

	protected override void RefreshView()
	{
		if (View != null)
		{
			// Removing all button listeners first ensures one refresh adds exactly one click
			// forwarder.
			View.ResetEvents();
			View.Refresh(user, selected);

			View.btn.onClick.AddListener(delegate
			{
				Click.Invoke();
			});
		}
	}
}
