/*
 * Keeps this scroll view aligned with a reference scroll view. It mirrors the reference's enabled
 * state, sizes its own area to the reference height minus deltaHeight, and shares the vertical
 * offset between them. If this view was scrolled since the last frame, its offset is pushed to the
 * reference; otherwise it copies the reference's offset.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIScrollView))]
public class ScrollSyncronization : MonoBehaviour {
	iGUIScrollView holder;
	public iGUIScrollView reference;
	public float deltaHeight;

	public GUIStyle scrollBackground;
	public GUIStyle scrollThumble;

	Vector2 oldScrollPosition;
	void Awake() {
		holder = GetComponent<iGUIScrollView>();
		// Without a reference the component disables itself, so Update never reads the null field.
		enabled = reference != null;
		oldScrollPosition = holder.scrollPosition;
		if (reference != null) {
			reference.enableCallback += OnEnableCallback;
		}
	}

	private void OnEnableCallback(iGUIElement element)
	{
		holder.setEnabled (element.enabled);
		reference.refreshRect ();
	}

	void OnDestroy() {
		if (reference != null) {
			reference.enableCallback -= OnEnableCallback;
		}
	}

	void Update() {
		if (!reference.enabled) {
			return;
		}
		if (!Mathf.Approximately(reference.areaHeight, holder.areaHeight + deltaHeight)) {
			holder.setAreaHeight(reference.areaHeight - deltaHeight);
			holder.refreshRect();
		}
		if (oldScrollPosition != holder.scrollPosition) {
			reference.setVerticalScrollPosition(holder.scrollPosition.y);
		} else {
			holder.setVerticalScrollPosition(reference.scrollPosition.y);
		}
		oldScrollPosition = holder.scrollPosition;
	}
	
}
