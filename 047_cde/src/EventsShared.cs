/*
 * Static bool callbacks; each Call_ method invokes its callback with the given value, or does
 * nothing when none is attached.
 */
using System;
using aux;

public static class EventsShared
{
	public static Action<bool> ViewerMaster_OnLockHostDB;
	public static Action<bool> OnQuit;

	public static void Call_ViewerMaster_OnLockHostDB(bool value)
	{
		ViewerMaster_OnLockHostDB?.Invoke(value);
	}

	public static void Call_OnQuit(bool silentQuit)
	{
		OnQuit?.Invoke(silentQuit);
	}
}
