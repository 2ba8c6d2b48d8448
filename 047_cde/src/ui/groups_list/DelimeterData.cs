/*
 * Pairs a delimiter item with a flag recording whether it is currently placed.
 */
namespace ui.groups_list
{
	public class DelimeterData
	{
		public IDelimeterInGroup item;
		public bool used;

		public DelimeterData(IDelimeterInGroup item, bool used)
		{
			this.item = item;
			this.used = used;
		}
	}
}
