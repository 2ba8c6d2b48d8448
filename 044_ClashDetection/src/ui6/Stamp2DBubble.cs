/*
 * Shows a stamp view that floats above the pointer. The first SetVisible(true) instantiates it
 * from the prefab under the parent; later calls only toggle it active. SetPosition adds a 50-unit
 * upward offset before converting UI coordinates to screen coordinates. Position subtracts half
 * that offset. Refresh and SetPosition do nothing until the instance exists.
 */
using UnityEngine;

namespace ui6 {
	public class Stamp2dBubble {
		public bool IsVisible => stampInstance != null && stampInstance.gameObject.activeSelf;

		public Vector2 Position => stampInstance != null ?
			(Vector2)(stampInstance.transform.position - posOffsetOverFinger / 2)
			: Vector2.zero;

		public Stamp2dBubble( StampTypeView stampPrefab, RectTransform parent ) {
			this.stampPrefab = stampPrefab;
			this.parent = parent;
		}

		public void Refresh( string abbr ) {
			if ( stampInstance != null ) {
				var type = aux.LSingleton<Stamps>.Instance.GetStampByABR( abbr );
				stampInstance.Refresh( StampListMode.BUBBLE, type, false, ManageStampsUI.ViewMode.REGULAR, false, false );
			}
		}

		public void SetVisible( bool visible ) {
			if ( visible ) {
				if ( stampInstance == null )
					stampInstance = GameObject.Instantiate( stampPrefab, parent );
				stampInstance.gameObject.SetActive( true );
			}
			else {
				if ( stampInstance != null )
					stampInstance.gameObject.SetActive( false );
			}
		}

		public void SetPosition( Vector2 mousePos ) {
			// For example, a pointer at (100,200) becomes (100,250) before the conversion.
			mousePos = aux.UnityHelpersShared.AdoptUIToScreen( mousePos + posOffsetOverFinger.XY() );
			if ( stampInstance != null )
				stampInstance.transform.position = mousePos;
		}
		
		private readonly RectTransform parent;
		private readonly StampTypeView stampPrefab;
		private StampTypeView stampInstance;

		private readonly Vector3 posOffsetOverFinger = new Vector2( 0, 50 );
		private readonly Vector3 posOffsetForCreation = new Vector2( 0, 30 );
	}
}
