/*
 * Wraps Asite regions and workspaces as IGotName items for the single-select dropdown lists. Each
 * wrapper keeps the wrapped object and reports its Name as nameStr.
 */
using static amazon.lib.CDE.Asite;
using ui6;

namespace integration.asite
{
	public class AsiteRegionWrapper : IGotName
	{
		public Region region { get; private set; }

		public AsiteRegionWrapper(Region region)
		{
			this.region = region;
		}

		public string nameStr => region.Name;
	}

	public class AsiteProjectWrapper : IGotName
	{
		public Workspace project { get; private set; }

		public AsiteProjectWrapper(Workspace project)
		{
			this.project = project;
		}

		public string nameStr => project.Name;
	}

	public class AsiteRegionDropdown : OneSelectToggleList6<AsiteRegionWrapper>
	{

	}

	public class AsiteProjectDropdown : OneSelectToggleList6<AsiteProjectWrapper>
	{

	}
}
