/*
 * A list row wrapping a text toggle. It forwards toggle clicks to onClick, sets the title and
 * state, and places itself y units down from the top.
 */
using System;
using ui5;
using UnityEngine;

public class ToogleIView5 : MonoBehaviour, IView5
{
	[SerializeField]
	private RectTransform rect;

	[SerializeField]
	private TextButtonToggle5 toggle;

	public event Action onClick;

	private void Awake()
	{
		toggle.clickCallback += delegate ()
		{
			onClick?.Invoke();
		};
	}

	public bool reparentOnRecycle => true;

	public void ResetEvents()
	{
		onClick = null;
	}

	public void Refresh(string name, bool state)
	{
		toggle.Title = name;
		toggle.SetState(state);
	}

	public void Repaint(float y)
	{
		rect.anchoredPosition = new Vector2(0, -y);
	}
}
