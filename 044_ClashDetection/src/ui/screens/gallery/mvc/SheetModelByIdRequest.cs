/*
 * A gallery filter request that lets every model pass. It counts as active only when a non-empty
 * id array is set, and assigning a different array raises OnFilterValueChanged.
 */
using System;

namespace ui.screens.gallery.mvc
{
	public sealed class SheetModelByIdRequest : FilterRequest<GalleryElementModel>
	{
		public event System.Action OnFilterValueChanged;

		public bool IsActive { get { return IdsThatShouldPassFilter != null && IdsThatShouldPassFilter.Length > 0; }  }
		public int OrderID { get; set; }

		public bool MatchFilter(GalleryElementModel model)
		{
			return true;
		}

		string[] _idsThatShouldPassFilter;
		public string[] IdsThatShouldPassFilter { get { return _idsThatShouldPassFilter; } set 
			{
				// Arrays are compared by reference, so assigning the same array again, or changing
				// its contents, raises no event.
				if (_idsThatShouldPassFilter == value)
					return;
				_idsThatShouldPassFilter = value;
				OnFilterValueChanged?.Invoke();
			} }
	}
}
