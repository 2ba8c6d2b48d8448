using vim;
using vimexp;

namespace Evvirel
{
	/// <summary>
	/// A factory for ILinkMerger instances.
	/// </summary>
	public sealed class NavisworksLinkMergeFactory : ILinkMergerFactory
	{
		/// <summary>
		/// Each call returns a new merger for the given data.
		/// </summary>
		public ILinkMerger CreateLinkMerger(CadMergeData data)
		{
			return new NavisworksLinkMerger(data);
		}
	}
}
