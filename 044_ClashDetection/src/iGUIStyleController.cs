/*
 * Base for controllers that restyle an element as its area button changes state. Awake finds or
 * takes the area and subscribes to its passive, activation, hover, hot and mouse-up events.
 * RefreshStyle maps the current state to exactly one of the normal, hover or passive hooks.
 * Subclasses override those hooks and the scheme setters, which do nothing here.
 */
using UnityEngine;
using iGUI;

[ExecuteInEditMode()]
public class iGUIStyleController : MonoBehaviour
{
	[SerializeField]
	public iGUIAreaButton area;

	[SerializeField]
	public ColorSchemeEnum currentScheme;

	[SerializeField]
	protected FontSchemeEnum fontScheme;

	[SerializeField]
	private bool refresh = false;

	protected virtual void Awake()
    {
        if (area == null)
		{
			area = GetComponentInChildren<iGUIAreaButton>();
		}
        
		// Прослушка событий, которые запускают перемену логического состояния
		if (area != null)
		{
			area.onBecomePassiveCallback += OnBecomePassive;
			area.onActivatedCallback += OnActivated;
			area.mouseOverCallback += MouseOver;
			area.mouseOutCallback += MouseOut;
			area.onHot += OnBecomeHot;
			area.onMouseUp += OnMouseUp;
		}
	}
	private void OnDisable()
	{
        RefreshStyle();
    }

	public bool Passive
    {
        get
        {
            // Without an area the element is never reported as passive, although the setter still
            // applies the passive style.
            return area != null && area.Passive;
        }

        set 
        {
            if (area != null)
            {
                area.Passive = value;
                return;
            }

            if (value)
            {
                SetPassiveStyle();
			}
            else
            {
				SetNormalStyle();
			}
        }
    }

	public void RefreshAppearence()
    {
        SetFontSheme(fontScheme);
        SetColorScheme(currentScheme);
        RefreshStyle();
    }

	protected virtual void SetNormalStyle() { }
    protected virtual void SetHoverStyle() { }
    protected virtual void SetPassiveStyle() { }

	protected virtual void SetFontSheme(FontSchemeEnum sheme) { }
	protected virtual void SetColorScheme(ColorSchemeEnum sheme) { }

	public void Apply()
	{
        RefreshStyle();
	}

	protected void RefreshStyle()
	{
        // Passive takes priority over hover, and with no area the normal style is used.
        if (area == null)
        {
			SetNormalStyle();
            return;
        }

		if (Passive)
		{
			SetPassiveStyle();
		}
		else
		{
			if (area.isMouseOver)
			{
				SetHoverStyle();
			}
			else
			{
				SetNormalStyle();
			}
		}
	}

	protected void SetFont(iGUILabel label, Font font, int size)
    {
        label.style.font = font;
        label.style.fontSize = size;
    }

	private void OnBecomePassive(iGUIElement caller)
	{
		RefreshStyle();
	}

	private void OnActivated(iGUIElement caller)
	{
		RefreshStyle();
	}

	private void MouseOver(iGUIElement caller)
	{
		// Hover changes are ignored while passive, so the passive style stays in place.
		if (area.Passive)
		{
			return;
		}

        RefreshStyle();
	}

	private void MouseOut(iGUIElement caller)
	{
		if (area.Passive)
		{
			return;
		}

        RefreshStyle();
	}

	private void OnBecomeHot(iGUIElement caller)
	{
		if (area.Passive)
		{
			return;
		}

        // Pressing applies the hover style directly, since there is no separate pressed style.
        SetHoverStyle();
	}

	private void OnMouseUp(iGUIElement caller)
	{
		if (area.Passive)
		{
			return;
		}

		// If the area is no longer visible after the release, it gets the normal style instead of
		// hover.
		if (!iGUIHelper.IsVisible(area))
		{
			SetNormalStyle();
			return;
		}

        RefreshStyle();
	}
}
