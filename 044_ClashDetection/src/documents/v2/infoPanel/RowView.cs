/*
 * Fills one revision row with the version label, marker images, Revit version, local date and time
 * in the current culture, author and selection state. Awake forwards single and double clicks to
 * the base dispatch methods, so the table learns about clicks only after Awake has run.
 */
using System;
using RevisionStory;
using ui7;
using UnityEngine;
using UnityEngine.UI;
using TypeHelperShared = aux.TypeHelperShared;
using Localization;

namespace documents.v2.infoPanel;

public class RowView : RowViewBase
{
  [SerializeField] private Text nameText;
  [SerializeField] private Text revitNumberText;
  [SerializeField] private Image evvirelImage;
  [SerializeField] private Image cdeImage;
  [SerializeField] private Image revitImage;
  [SerializeField] private Text  datetimeText;
  [SerializeField] private Text  timeText;
  [SerializeField] private Text  authorText;
  [Space]
  [SerializeField] private SelectableBehaviour selectableBehaviour;
  [SerializeField] private DoubleClickButton  doubleClickButton;


  public override void Refresh(SheetRowData data, bool selected, bool toggled)
  {
    // A timestamp that is not UTC is only logged, and the row is still filled from it.
    if (data.dateTimeUtc.Kind != DateTimeKind.Utc)
      Debug.LogError("RevisionStory RowData unexpected kind " + data.dateTimeUtc.ToString());

    nameText.text = data.versionLabel;

    evvirelImage.gameObject.SetActive(data.isEvvirelRevizion);

    CdeImageFill(data, cdeImage);

    RevitVersionFill(data, revitImage, revitNumberText);

    // Both branches below format with the current localization culture and the shared date format,
    // so only the layout differs between them.
    var culture = LocalizationImpl.Instance.CurrentCulture;
    var localDt = data.dateTimeUtc.ToLocalTime();

    // Without a separate time text, date and time share one text: the date in bold, a line break,
    // then a 12-hour time such as 03:45 PM.
    if (timeText == null)
    {
      var dateFull = (localDt).ToString(TypeHelperShared.currentCultureDateFormat, culture);
        var time     = (localDt).ToString("hh:mm tt", culture);
        var fullTime = string.Format("<b>{0}</b>\n{1}", dateFull, time);
        datetimeText.text = fullTime;
    }
    else
    {
      var date = localDt.ToString(TypeHelperShared.currentCultureDateFormat, culture);
        var time = localDt.ToString("hh:mm tt", culture);

        datetimeText.text = date;
        timeText.text = time;
    }


    authorText.text = data.author;

    // Selection is applied last, after all text and images are set.
    selectableBehaviour.SetSelected(selected, false);
  }


  private void Awake()
  {
    doubleClickButton.onClick.AddListener(DispatchOnClickEvent);

    doubleClickButton.onDoubleClick.AddListener(DispatchOnDoubleClickEvent);
  }
}
