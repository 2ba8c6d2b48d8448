/*
 * Tags imported XML elements with a kind, numbered zero to four.
 */
namespace Import12d
{
	public enum XML12d_ElementType
	{
		Model = 0,
		Primitive = 1,
		StringSuper = 2,
		StringDrainage = 3,
		Geometry = 4,
	}
}
