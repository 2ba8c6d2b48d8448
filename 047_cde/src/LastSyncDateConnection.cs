/*
 * Exposes a nullable date property as an evented "Last Sync: ..." string, or null when there is no
 * date; Connect moves the change handler to a new source.
 */
using System;

public class LastSyncDateConnection
{
	private IGetEventedProperty<DateTime?> dateProp;
	private EventedProperty<string> result;

	public IGetEventedProperty<string> NameProp => result;

	public LastSyncDateConnection(IGetEventedProperty<DateTime?> dateProp)
	{
		result = new EventedProperty<string>(null);
		Connect(dateProp);
	}

	public void Connect(IGetEventedProperty<DateTime?> dateProp)
	{
		if (this.dateProp != null)
		{
			this.dateProp.OnChanged -= Refresh;
		}
		this.dateProp = dateProp;
		if (this.dateProp != null)
		{
			this.dateProp.OnChanged += Refresh;
		}

		// Refreshes immediately, so NameProp matches the new source, or null if that source is
		// null.
		Refresh(dateProp?.Value);
	}

	void Refresh(DateTime? date)
	{
		if (date != null)
		{
			result.Value = "Last Sync: " + date.Value.GetDateString_ToLocal(removeUnixTimeZone: true) + " " + date.Value.GetTimeString();
		}
		else
		{
			result.Value = null;
		}
	}
}
