// Project contracts written from their callers (amazon.lib.Notifier.NetworkBaseClient, EvvirelPlayer,
// EvvirelRoom): the operation, event, argument and flag codes of the notifier protocol, and the
// client's connection states. Codes travel as ints in Msg.operation / Msg.eventCode / ObjItem keys.
namespace Notifier.protocol
{
	/// <summary>Requests a client sends to the notifier server.</summary>
	public enum OperationEnum
	{
		Authenticate = 1,
		UniqueUser = 2,
		Join = 3,
		Leave = 4,
		CameraShare = 5,
	}

	/// <summary>Events the server passes between the clients of a room.</summary>
	public enum EventEnum
	{
		Join = 1,
		Leave = 2,
		Props = 3,
		MasterProps = 4,
		CameraPosition = 5,
		CameraRequest_Join = 6,
		CameraRequest_Swap = 7,
		CameraRequest_Swap_Cancel = 8,
		CameraAnswer_Join_Cancel = 9,
		CameraAnswer_Swap_Cancel = 10,
		Marker_Operation = 20,
		Project_Operation = 21,
		Viewpoint_Operation = 22,
		License_Operation = 23,
		UserDataChange_Operation = 24,
		FilterPresets_Operation = 25,
		IssuePresets_Operation = 26,
		SearchSets_Operation = 27,
		FavoriteAttribs_Operation = 28,
		LinkPresets_Operation = 29,
		AppearSets_Operation = 30,
		ClashTests_Operation = 31,
		ExternalService_Operation = 32,
		Mail_Operation = 33,
		Sheduler_Operation = 34,
	}

	/// <summary>Keys of the ObjItemList arguments of a Msg.</summary>
	public enum ArgItemCodeEnum
	{
		Message = 1,
		UniqueActorGuid = 2,
		RoomName = 3,
		LicenseId = 4,
		CameraControlCmd = 5,
		CameraControlMaster = 6,
		CameraControlSlave = 7,
	}

	public enum ProductEnum
	{
		ViewerNative = 1,
		ViewerMobile = 2,
		ShedulerNative = 3,
	}

	public enum CameraShareCommandEnum
	{
		Join = 1,
		Swap = 2,
		MasterBreak = 3,
		SlaveBreak = 4,
	}

	/// <summary>Msg.returnCode of an operation response (no returnCode means OK); the client only logs it.</summary>
	public enum ReturnEnum
	{
		OK = 0,
		Error = 1,
	}
	/// <summary>Keys of the CustomProperties a client sets on its own player (the keys EvvirelPlayer seeds and reads).</summary>
	public enum PlayerProperty
	{
		Login = 1,
		ClientVersion = 4,
		FirstName = 12,
		LastName = 13,
		AvatarUrl = 20,
		EMail = 21,
	}
	/// <summary>Actor flags, tested bit by bit.</summary>
	[System.Flags]
	public enum ActorFlag : long
	{
		None = 0,
		Master = 1 << 0,
		Dublicate = 1 << 1,
		Ignore = 1 << 2,
		DisableCameraShare = 1 << 3,
		CameraShare_MasterBreak = 1 << 4,
	}
}

namespace amazon.lib.Notifier
{
	/// <summary>Connection state of NetworkBaseClient.</summary>
	public enum ClientState
	{
		Uninitialized,
		Connecting,
		Connected,
		Authenticating,
		JoinedLobby,
		Joining,
		Joined,
		Leaving,
		Disconnecting,
		Disconnected,
		InMultipleLogOut,
	}
}
