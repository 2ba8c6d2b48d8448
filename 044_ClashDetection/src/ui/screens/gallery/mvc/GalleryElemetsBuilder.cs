/*
 * Base for list builders that sit on the same object as a GalleryScrollView. Awake caches that
 * controller, Start pre-creates a pool of ten element views from the prefab, and subclasses supply
 * the message shown when the gallery is empty.
 */
namespace ui.screens.gallery.mvc
{
	using UnityEngine;

	[RequireComponent(typeof(GalleryScrollView))]
	public abstract class GalleryElemetsBuilder : AsynchronousListBuilder
	{
		public GalleryScrollView Controller { get; private set; }

		[SerializeField]
		protected GalleryElementView elementViewPrefab;

		protected virtual void Awake()
		{
			Controller = GetComponent<GalleryScrollView>();
		}

		protected virtual void Start()
		{
			elementViewPrefab.CreatePool(10);
		}

		public abstract string NoElementsMessage { get; }
	}
}
