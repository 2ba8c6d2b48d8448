/*
 * Table cell that shows or hides an icon from isEnabled and sets its tooltip text in a single
 * Refresh call.
 */
using ClashDetection.ResultsPanel;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel
{
  public class CDStatusColumn : ColumnElement
  {
    [SerializeField] private GameObject IconObj;
    [SerializeField] private StaticTooltip tooltip;

    public void Refresh(bool isEnabled, string tooltipCaption)
    {
      IconObj.SetActive(isEnabled);
      tooltip.SetText(tooltipCaption);
    }
  }
}
