/*
 * Option enums for applying an issue view and moving the camera, and a struct pairing view options
 * with an overriding Marker.
 */
using amazon.lib;
using vim;

namespace issue {
	public enum IssueViewOptions {
		DONT_APPLY,
		APPLY_ONLY_SELECTION,
		APPLY_LAST_APPEARANCE_AND_SELECTION,
		APPLY_ALL,
		USE_CURRENT_LOCK_VARIABLE
	}

	public enum IssueCameraOptions {
		DONT_MOVE,
		FLY,
		IMMEDIATELY
	}

	public struct SetViewFromMarkerData {
		public ApplyIssueView viewOptions;
		public Marker overrideWithThis;
	}
	
}
