using vim;

namespace issue {
	/// <summary>
	/// Values are spelled out and leave gaps, so new members must not reuse any existing number.
	/// </summary>
	public enum BackgroundType {
		UNKNOWN = 0,
		FROM_REVIT = 4,
		FROM_NAVIS = 5,
		FROM_NAVIS_CLASH = 6,
		FROM_ARCHICAD = 7,
		FROM_AUTOCAD = 8,
		FROM_TEKLA = 9,
		FROM_BCF = 10,
		EVVIREL_SCENE_3D_NO_ISSUE_PIN = 20,
		EVVIREL_SCENE_3D_WITH_ISSUE_PIN = 21,
		PHOTO = 22,
		ATTACH = 23,
		EVVIREL_CLASH = 24,
		// pasted from the clipboard, a measurement's markup, a pasted texture on a matte, white or coloured background
		FromClipper = 25,
		MeasurementMarkup = 26,
		Matte = 27,
		White = 28,
		Colored = 29
	}
}
