/*
 * An Image used as a drag alias. It tints itself with a configurable colour, black at quarter
 * opacity by default, and is placed by anchored position and size.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class DragableView : MonoBehaviour
{
	[SerializeField]
	private Color backgroundColor = new Color(0f, 0f, 0f, 0.25f);

	private Image imageElement;
	protected virtual void Awake()
	{
		imageElement = GetComponent<Image>();
	}

	protected virtual void Start()
	{
		imageElement.color = backgroundColor;
		// It is not a raycast target, so the alias never takes pointer events from what lies
		// beneath it.
		imageElement.raycastTarget = false;
	}

	public virtual void Repaint(string id, Vector2 position, Vector2 size)
	{
		RectTransform rectTransform = transform as RectTransform;
		rectTransform.anchoredPosition = position;
		rectTransform.sizeDelta = size;
	}

	public virtual void Release()
	{
		this.Recycle(true);
	}

	private void OnValidate()
	{
		if (imageElement == null)
		{
			imageElement = GetComponent<Image>();
		}

		if (imageElement != null)
		{
			imageElement.color = backgroundColor;
		}
	}
}
