/*
 * Switches between the common and sheets subviews by state: None hides both, and no state shows
 * more than one.
 */
using UnityEngine;

namespace documents.v2.infoPanel;

public class DocumentsInfoPanelView : MonoBehaviour
{
  public enum ViewState
  {
    None,
    Common,
    Sheets
  }


  public CommonView CommonView;
  public SheetsView SheetsView;


  public void SetState(ViewState state)
  {
    CommonView.gameObject.SetActive(state == ViewState.Common);
    SheetsView.gameObject.SetActive(state == ViewState.Sheets);
  }
}
