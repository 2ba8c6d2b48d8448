/*
 * A row view that wraps a text toggle button. Refresh sets its title and on/off state from named
 * data. A click on the toggle is raised again as OnClick, and the height is the serialized value.
 */
using ui5;
using UnityEngine;
using System;
using ui6;

public class TextToggleView5 : BaseView5, IClickable
{
	[SerializeField]
	private float _height = 0;
	
	[SerializeField]
	private TextButtonToggle5 toggle;

	public event Action OnClick;

	public float height
	{
		get
		{
			return _height;
		}
	}

	private void Start()
	{
		toggle.clickCallback += DispatchClick;
	}
	
	public void Refresh(IGotName data, bool isOn)
	{
		toggle.Title = data.nameStr;
		toggle.SetState(isOn);
	}
	
	private void DispatchClick()
	{
		OnClick?.Invoke();
	}
}
