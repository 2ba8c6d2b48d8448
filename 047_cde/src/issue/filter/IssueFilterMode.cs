/*
 * Filter modes AND, OR and NOT, and combinations of those modes.
 */
namespace issue.filter {
	public enum IssueFilterMode {
		AND,
		OR,
		NOT
	}

	public enum IssueFilterSet {
		AND_OR_NOT,
		OR_NOT,
		OR
	}
}
