/*
 * Arrowhead styles, None being 0, and history overview kinds.
 */
namespace markup {

	public enum ArrowheadTypeEnum {
		None,
		Type1,
		Type2,
		Type3,
		Type4
	}

	public enum HistoryOverView {
		SHEET,
		IMAGE,
		POSITION_3D,
		SHEET_PIN_2D,
		CROP_AREA
	}
}
