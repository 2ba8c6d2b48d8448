/*
 * A plans exporter whose sheet category is "Sheet" and whose extension stays ".png", because
 * assignments to it are ignored.
 */
namespace Evvirel
{
	public class VSHEETS : ralveto.PlansExporter
	{
		public VSHEETS(vimexp.Project prj) : base(prj)
		{
		}

		public override string SheetCategoryName { get { return "Sheet"; } }
		public override string SheetExt { get { return ".png"; } protected set { } }
	}
} // namespace
