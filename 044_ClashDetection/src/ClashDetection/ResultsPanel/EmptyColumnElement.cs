/*
 * Column cell that adds nothing to the ColumnElement base.
 */
namespace ClashDetection.ResultsPanel
{
	public class EmptyColumnElement : ColumnElement
	{}
}
