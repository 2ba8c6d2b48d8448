/*
 * Shows one sheet date field either as a multiple-values view or as a default view.
 * RefreshAsCommon sets the caption and error tooltip, then shows the part that matches the date
 * info type. RefreshAsMultiple switches to the multiple view and leaves the default view's
 * contents as they were.
 */
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.infoPanel;

public class SheetDateFieldView : MonoBehaviour
{
  [SerializeField] private Text titleCaption;
  [Space]
  [SerializeField] private GameObject multipleView;
  [SerializeField] private GameObject noneView;
  [Space]
  [SerializeField] private GameObject        defaultView;
  [SerializeField] private Text              caption;
  [SerializeField] private GameObject        errorComponent;
  [SerializeField] private StaticTooltip     errorTooltip;
  [SerializeField] private GameObject        offlineLabel;
  [SerializeField] private GameObject        loadingComponent;

  public string FieldTitle => titleCaption.text;


  public void RefreshAsCommon
  (
    SheetsHelper.CompleteDateInfoType type,
    string                     regularText,
    string                     errorCaption
  )
  {
    defaultView.SetActive(true);
    multipleView.SetActive(false);
    errorTooltip.SetText(errorCaption);

    caption.text = regularText;

    // This runs after the caption text is set, so Text and DateTime modes show the new text, while
    // Offline, Loading and Error hide the caption.
    RefreshView(type);
  }


  public void RefreshAsMultiple()
  {
    // The last caption and mode stay under the hidden default view until RefreshAsCommon runs
    // again.
    defaultView.SetActive(false);
    multipleView.SetActive(true);
  }


  private void RefreshView(SheetsHelper.CompleteDateInfoType mode)
  {
    // The caption is visible for both Text and DateTime modes; each other mode shows only its own
    // component.
    caption.gameObject.SetActive(mode == SheetsHelper.CompleteDateInfoType.Text ||
                                 mode == SheetsHelper.CompleteDateInfoType.DateTime);
    offlineLabel.gameObject.SetActive(mode == SheetsHelper.CompleteDateInfoType.Offline);
    loadingComponent.SetActive(mode == SheetsHelper.CompleteDateInfoType.Loading);
    errorComponent.SetActive(mode == SheetsHelper.CompleteDateInfoType.Error);
    noneView.SetActive(mode == SheetsHelper.CompleteDateInfoType.Error);
  }
}
