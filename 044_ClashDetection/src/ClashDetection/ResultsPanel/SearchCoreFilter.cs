/*
 * Text search that hides clashes whose name and number both fail the wildcard pattern. A
 * non-matching group stays visible if any child matches, while its non-matching children are
 * hidden.
 */
namespace ClashDetection.ResultsPanel
{
	
	
	public class SearchCoreFilter : BaseSearchCoreFilter, ISimpleCoreFilter
	{
		public void ProcessFilter(IClashData clashData)
		{
			bool hasMatch = wildcardRegex.IsMatch(clashData.Name) || wildcardRegex.IsMatch(clashData.Number.ToString());
			// When the group itself matches, its children are not tested and none of them are
			// hidden.
			if (!hasMatch)
			{
				if (clashData is IClashGroupData groupData)
				{
					foreach (var cc in groupData.Children)
					{
						bool ccMatch = wildcardRegex.IsMatch(cc.Name) || wildcardRegex.IsMatch(cc.Number.ToString());
						hasMatch |= ccMatch;
						if (!ccMatch)
						{
							cc.SetIsFiltered(true);
						}
					}
				}
			}

			if (!hasMatch)
				clashData.SetIsFiltered(true);
		}
	}
}
