/*
 * Base MonoBehaviour for gallery filter panels that act as a FilterRequest over gallery models.
 * Subclasses decide whether filters exist, whether they are active and what matches, and they call
 * FireOnFilterValueChanged to notify listeners. Awake sets OrderID to 1, so overrides must call
 * base.Awake to keep it.
 */
namespace ui.screens.gallery.mvc
{
	using UnityEngine;
	using System;

	public abstract class GalleryFilters : MonoBehaviour, FilterRequest<GalleryElementModel>
	{
		public abstract bool AreFiltersPresent { get; }

		public abstract bool IsActive { get; }

		public virtual string NoMatchesFoundMessage
		{
			get
			{
				return aux.UserText.NoMatchesFound;
			}
		}

		public abstract bool MatchFilter(GalleryElementModel item);

		public event Action OnFilterValueChanged;
		protected void FireOnFilterValueChanged()
		{
			OnFilterValueChanged?.Invoke();
		}

		public int OrderID { get; set; }

		protected virtual void Awake()
		{
			OrderID = 1;
		}

		protected virtual void Start()
		{

		}
	}
}
