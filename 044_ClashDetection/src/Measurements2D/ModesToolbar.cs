/*
 * Unity toolbar component that turns its serialized buttons into mode selections and shows an area
 * icon matching the current linear units. Each button's click raises OnButtonClicked with that
 * button's mode type, and SetCurrentMode switches on only the toggles of the given type. A
 * settings subscription swaps the area sprite whenever the linear units change.
 */
using settings;
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

#nullable disable
namespace Measurements2D
{

public class ModesToolbar : MonoBehaviour
{
  [SerializeField]
  private ModesToolbar.ModeButton[] buttons;
  [SerializeField]
  private Image imageArea;
  [SerializeField]
  private Sprite sprArea2dMeters;
  [SerializeField]
  private Sprite sprArea2dFeets;

  public event Action<eMeasurementsMode> OnButtonClicked;

  private ApplicationOptions curSettings => SettingsService.Instance.CurrentSettings;

  private void Awake()
  {
    foreach (ModesToolbar.ModeButton button in this.buttons)
      button.Toggle.OnClick.AddListener((UnityEngine.Events.UnityAction) (() =>
      {
        Action<eMeasurementsMode> onButtonClicked = this.OnButtonClicked;
        if (onButtonClicked == null)
          return;
        onButtonClicked(button.Type);
      }));
    this.curSettings.LinearUnits.OnChanged += new Action<UnitsEnum>(this.CurrentSettings_OnLinearUnitsChanged);
    // Applied once in Awake so the icon matches units chosen before the subscription existed.
    this.CurrentSettings_OnLinearUnitsChanged((UnitsEnum) this.curSettings.LinearUnits);
  }

  public void AddHotKeyTooltip(eMeasurementsMode type, string tip)
  {
    // Only the first button with the given type receives the tooltip.
    for (int index = 0; index < this.buttons.Length; ++index)
    {
      if (this.buttons[index].Type == type)
      {
        this.buttons[index].ToolTip.SetHotkeys(tip);
        break;
      }
    }
  }

  public void SetCurrentMode(eMeasurementsMode measurementsMode)
  {
    foreach (ModesToolbar.ModeButton button in this.buttons)
      button.Toggle.SetState(button.Type == measurementsMode);
  }

  private void CurrentSettings_OnLinearUnitsChanged(UnitsEnum units)
  {
    Sprite sprite;
    // Inch and feet use the feet icon; any other unit uses the meters icon.
    if (units == UnitsEnum.INCH || units == UnitsEnum.FEET)
    {
      sprite = this.sprArea2dFeets;
    }
    else
    {
      sprite = this.sprArea2dMeters;
    }
    this.imageArea.sprite = sprite;
  }

  [Serializable]
  public struct ModeButton
  {
    public eMeasurementsMode Type;
    public ToggleButton6 Toggle;
    public StaticTooltip ToolTip;
  }
}
}
