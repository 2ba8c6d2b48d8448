using static ralveto.Project.Props5;

namespace vim
{
	/// <summary>
	/// The explicit int values may be exchanged between processes, so keep existing numbers
	/// unchanged.
	/// </summary>
	public enum PositioningType	: int
	{
		SharedCoordinates = 0,
		Origin = 1,
		ProjectBase = 2,
		BasePoint = 3,
		UserOrigin = 4,
		SurveyPoint = 5,
		SiteLocation = 6,
		ProjectLocation = 7,
		Custom = 8,
		GeoLocation = 9,
		// Names vimexp (Utils, DefaultExportParams) uses.
		Shared = SharedCoordinates,
		TrueNorth = 10,
		SpaceShared = 11,
		// The user's own positionings listed by 034's positioning picker (PositioningUiItem).
		Custom_1 = 12,
		Custom_2 = 13,
		// 042's name for no positioning chosen.
		None = -1,
		// The viewer's names: a named positioning of the user's own (its name in positioning_name),
		// the project base point, the CAD's GIS location, and the model's internal origin.
		UserDefined = Custom, custom = Custom,
		ProjectBasePoint = ProjectBase,
		CadGis = GeoLocation,
		InternalOrigin = 14,
	}

	public interface IPositioningsSupporter
	{
		Positionings RpcGetCustomPositionings(CustomPositioningsRequest request);
	}

	public static class PositioningsRpcNames
	{
		/// <summary>
		/// The RPC name string must match the name the receiving side registers for this method.
		/// </summary>
		public const string RpcGetCustomPositionings = "RpcRequest_Positionings_RpcGetCustomPositionings";
	}
}
