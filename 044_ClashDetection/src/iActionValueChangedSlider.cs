/*
 * Writes a slider's value into this element's label when act gets a horizontal float slider; any
 * other caller is ignored.
 */
using aux;
using iGUI;
using System;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class iActionValueChangedSlider : iGUIAction
{
	public bool showAsAPecentage = true;

	private iGUIElement info;
	
	private void Awake()
	{
	    info = GetComponent<iGUIElement>();
	}

	public override void act(iGUIElement caller)
	{
	    iGUIFloatHorizontalSlider slider = caller as iGUIFloatHorizontalSlider;

	    if (slider != null)
	    {
	        // Percentage mode rounds the position within min..max and clamps it to 0..100, e.g.
	        // min 20, max 90, value 55 gives 50.
	        float value = showAsAPecentage ? Convert.ToInt32(((slider.value - slider.min) / (slider.max - slider.min)) * 100) : slider.value;
	        value = showAsAPecentage ? Math.Max(0, Math.Min(value, 100)) : value;
	        info.label.text = String.Format("{0:##0}", value);
	    }
	}
}
