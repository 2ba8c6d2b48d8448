/*
 * Linked-to-issue filter over bool options, with no search and no clear button but with
 * deactivate. It adds no radio group and no title logic beyond what the base provides.
 */
namespace ClashDetection
{
	public class LinkedToIssueFilterPresenter :
		ListFilterPresenter<DropdownItemSimple, bool, LinkedToIssueFilterItemPresenter>
	{
		public override string Title => aux.UserText.Filters_LinkedToIssue;
		protected override bool AllowDeactivate => true;

		protected override bool AllowSearchItems => false;

		protected override bool AllowClearSelection => false;


		public LinkedToIssueFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs) :
			base(itemPrefab, commonPrefabs)
		{
		}

		protected override LinkedToIssueFilterItemPresenter CreatePresenterFor(bool item, DropdownItemSimple itemPrefab)
		{
			// Each bool value gets its own item presenter, which shows it as Yes or No.
			return new LinkedToIssueFilterItemPresenter(itemPrefab, item);
		}
	}
}
