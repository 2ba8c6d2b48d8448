/*
 * Converts a sheet revision between its serialized form and a nullable DateTime plus number. A
 * stored date with any zero part reads as no date, and no date is written back as zeros.
 */
using System;

namespace vim
{
	public partial class Marker
	{
		public partial class SheetRevision
		{
			public DateTime? Date { get; private set; }
			public string Number { get; private set; }
			
			public SheetRevision(SMarker.SheetRevision s)
			{
				if (s.date.day != 0 && s.date.month != 0 && s.date.year != 0) Date = new DateTime(s.date.year, s.date.month, s.date.day);
				Number = s.number;
			}
			
			//copy constructor
			public SheetRevision(SheetRevision r)
			{
				// A null source leaves both fields null, giving an empty revision.
				if (r != null)
				{
					Date = r.Date;
					Number = r.Number;
				}
			}

			public SMarker.SheetRevision create()
			{
				SMarker.SheetRevision s = new SMarker.SheetRevision
				{
					date = Date == null ? new SMarker.SheetRevision.SheetDate { day = 0, month = 0, year = 0} : 
						new SMarker.SheetRevision.SheetDate { day = Date.Value.Day, month = Date.Value.Month, year = Date.Value.Year },
					number = Number,
				};
				return s;
			}
		}
	}
}
