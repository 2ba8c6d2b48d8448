/*
 * Identifies each issue filter rule type by a fixed integer.
 */
using issue.filter.date;
using issue.filter.sheet;
using vim;

namespace issue.filter {
	public enum IssueFilterRuleType {
		/// <summary>
		/// Unknown uses int.MinValue, which cannot collide with the explicit values 0 to 44 below.
		/// </summary>
		Unknown = int.MinValue,
		/// <summary>
		/// Every value is set explicitly, so reordering members keeps their numbers; changing a
		/// number changes what any integer already taken from this enum maps back to.
		/// </summary>
		ByType = 0,
		ByAssigne = 1,
		ByPriority = 2,
		ByStatus = 3,
		ByReporter = 4,
		ByWatchers = 5,
		ByTag = 6,
		BySheets = 7,
		ByDiscipline = 8,
		ByCategory = 9,
		ByLevel = 10,
		BySourceFile = 11,
		ByTest = 12,
		ByGridX = 13,
		ByGridY = 14,
		ByType2 = 15,
		ByCreatedFrom = 16,
		ByStampAbbrr = 17,
		ByStampCategory = 18,
		ByStampColor = 19,
		ByPrivacy = 20,
		ByProcoreCoordinationIssueType = 21,
		ByProcoreCoordinationIssueStatus = 22,
		ByAttachedDocs = 23,
		ByProcoreRFIType = 24,
		ByProcoreRFIStatus = 25,
		ByDeadline = 26,
		ByCreatedDate = 27,
		ByClosedDate = 28,
		ByType3 = 29,
		ByStamp2 = 30,
		ByZone = 31,
		ByArea = 32,
		ByRoom = 33,
		BySpace = 34,
		ByAssigneeCompany = 35,
		ByAssigneeLocation = 36,
		ByAssigneeDepartment = 37,
		BySheetTags = 38,
		ByCustomType = 39,
		ByCustomStatus = 40,
		ByStatusCategory = 41,
		ByDeletedAt = 42,
		ByDuration = 43,
		ByUpdatedAt = 44,
	}
	
}
