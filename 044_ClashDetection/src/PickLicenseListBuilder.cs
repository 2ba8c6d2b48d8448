/*
 * Defines the model for one row in the license picker. It holds a license and a selected flag and
 * pushes both to its bound view whenever either one changes.
 */
using System;
using License = vim.UserInfo.License;

public class PickLicenseListBuilder : ReusableItemController5<PickLicenseModel, PickLicenseView>
{}

public class PickLicenseModel : ViewModelBase<PickLicenseView>
{
	public License license;

	/// <summary>
	/// Starting with an empty delegate means Click can be invoked even with no subscribers.
	/// </summary>
	public event Action Click = delegate { };

	private Boolean selected;

	public PickLicenseModel(License license)
	{
		Refresh(license);
	}

	public void Refresh(License license)
	{
		this.license = license;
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
			// The view's click handlers are reset before the new one is added, so each refresh
			// leaves exactly one forwarder to Click.
			View.ResetEvents();
			View.Refresh(license, selected);

			View.OnPointerClickWasOccurred += delegate
			{
				Click?.Invoke();
			};
		}
	}
}
