/*
 * Dims its object while the NotifyingCanvasGroup is not interactable, to 0.47 alpha by default and
 * 1 otherwise, and reapplies this on every change while enabled.
 */
using UnityEngine;

[RequireComponent(typeof(NotifyingCanvasGroup))]
public sealed class NotifyingCanvasGroupLowlighter : MonoBehaviour
{
	[SerializeField]
	private float noninteractibleAlpha = 0.47f;

	[SerializeField]
	private float interactibleAlpha    = 1f;

	private NotifyingCanvasGroup canvasGroup;

	private void Awake()
	{
		canvasGroup = GetComponent<NotifyingCanvasGroup>();
	}

	private void OnEnable()
	{
		canvasGroup.OnWasChanged += Refresh;
		// Applied at once so the alpha is right before the next change arrives.
		Refresh();
	}

	private void OnDisable()
	{
		canvasGroup.OnWasChanged -= Refresh;
	}

	public void Refresh()
	{
		canvasGroup.alpha = canvasGroup.interactable ? interactibleAlpha : noninteractibleAlpha;
	}
}
