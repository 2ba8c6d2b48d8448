/*
 * Core issue filter contracts: a filter tests one vim.Marker, a rule carries a mode and a set of
 * ids, and a preset keeps at most one rule per rule type, as its rules are a dictionary.
 */
using System.Collections.Generic;

namespace issue.filter {
	public interface ICoreFilter {
		bool MatchFilter (vim.Marker marker);
	}

	public interface IFilteringRule {
		IssueFilterMode filterMode { get; }
		HashSet<string> ids { get; }
	}

	public interface IFilteringPreset {
		void ClearRules ();
		void Add (IssueFilterRuleType filter, IFilteringRule rule);
		Dictionary<IssueFilterRuleType, IFilteringRule> GetRules ();
	}

	public interface IRuleBasedCoreFilter : ICoreFilter {
		void ApplyRule (IFilteringRule rule);
		IFilteringRule GetCurrentRule ();
		bool IsCurrentOriginalRule (IFilteringRule rule);
		bool IsOriginalIdsAny ();
		void Refresh ();
		bool Reset ();
		bool Clear ();
		/// <summary>
		/// Results come back through two out sets, so one call splits the given ids into existing
		/// and missing ones.
		/// </summary>
		void TestConvertIds (HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings);
	}
}
