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
		Custom_1 = 12, Custom_2 = 13, // the task editor's (034) names; shown by their own name
		// 042's names: every custom entry of the picker, and no positioning chosen.
		eCustom = Custom,
		None = -1,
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
