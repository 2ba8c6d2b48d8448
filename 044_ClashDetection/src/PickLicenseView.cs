/*
 * Draws one license row. It sets the title, shows a warning when authorization is not valid and
 * switches the interactive area's state by selection. Click subscriptions are passed straight
 * through to that area.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using License = vim.UserInfo.License;

public class PickLicenseView : MonoBehaviour, IView5
{
	[SerializeField]
	private RectTransform rect;

	[SerializeField]
	private MultistateArea5 interactiveArea;
	/// <summary>
	/// Adding or removing handlers here changes the area's own event, so ResetEvents on the area
	/// drops them as well.
	/// </summary>
	public event Action<PointerEventData> OnPointerClickWasOccurred
	{
		add
		{
			interactiveArea.Area.onPointerClickWasOccurred += value;
		}
		remove
		{
			interactiveArea.Area.onPointerClickWasOccurred -= value;
		}
	}

	[Space]
	[SerializeField]
	private Text titleElement;

	[SerializeField]
	private Text warningElement;

	public bool reparentOnRecycle => true;

	public void ResetEvents()
	{
		interactiveArea.Area.ResetEvents();
	}

	public void Repaint(Single y)
	{
		// A row scrolled to y is placed at -y, so larger offsets move it further down.
		rect.anchoredPosition = new Vector2(0f, (0f - y));
	}

	public void Refresh(License license, Boolean selected)
	{
		gameObject.name = $"license: {license.name}, region: {license.region}, id: {license.id}";
		titleElement.text = license.name;

		Boolean hasForbiddenAuth = !license.isValidAuth;
		warningElement.gameObject.SetActive(hasForbiddenAuth);

		// State 1 marks the row as selected and state 0 as not selected.
		interactiveArea.State = (selected ? 1 : 0);
	}
}
