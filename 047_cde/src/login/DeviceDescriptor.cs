/*
 * Turns one session record into a display row: UUID, device id and update time are read through to
 * the session on each access, while name, OS, location, IP and activity text are fixed once in the
 * constructor.
 */
using System;
using static amazon.lib.RevisionControl;

namespace login {

public sealed class DeviceDescriptor {
	readonly Session rawData;

	public string UUID {
		get {
			return rawData.UUID;
		}
	}

	public string DeviceId {
		get {
			return rawData.DeviceID;
		}
	}

	public DateTime UpdatedAt {
		get {
			return rawData.UpdatedAt;
		}
	}

	public readonly string DeviceName;
	public readonly string OperationSystem;
	public readonly string Location;
	public readonly string IP;
	public readonly string Activity;

	public bool Interactable {
		get;
		set;
	} = true;

	public DeviceDescriptor(Session session) {
		rawData = session;

		if (string.IsNullOrEmpty(rawData.other.User)) {
			DeviceName = string.IsNullOrEmpty(rawData.other.Device) ? "-" : rawData.other.Device;
		} else {
			// A non-empty user is appended in parentheses, e.g. device X and user Y give "X (Y)";
			// with no device name the row reads "- (Y)".
			DeviceName = string.IsNullOrEmpty(rawData.other.Device) ? $"- ({rawData.other.User})" : $"{rawData.other.Device} ({rawData.other.User})";
		}
		OperationSystem = rawData.other.Os;
		// Without a city only the country shows, or an empty string when the country is null.
		Location = string.IsNullOrEmpty(rawData.LastPlace.City) ? rawData.LastPlace.Country ?? "" : $"{rawData.LastPlace.City}, {rawData.LastPlace.Country}";
		IP = rawData.LastIp;
		Activity = rawData.UpdatedAt.ToLocalTime().ToString("dd MMM yyyy, HH:mm");
	}
}

}
