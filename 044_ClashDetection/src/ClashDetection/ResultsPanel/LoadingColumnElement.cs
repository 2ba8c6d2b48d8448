/*
 * Declares a ColumnElement subtype that adds no members or behavior of its own.
 */
namespace ClashDetection.ResultsPanel
{
	public class LoadingColumnElement : ColumnElement
	{}
}
