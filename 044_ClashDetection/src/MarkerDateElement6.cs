/*
 * Shows one date label that is set by Refresh and rebuilt from the stored date whenever the
 * language changes, with the language subscription held between Awake and OnDestroy. Before
 * Refresh runs, the stored date is the default DateTime.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Localization;

public class MarkerDateElement6 : MonoBehaviour
{
    [SerializeField]
    private Text dateCaption;

    private DateTime initDate;

    private void Awake()
    {
        LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLabel;
    }

    private void OnDestroy()
    {
        LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLabel;
    }

    public void Refresh(DateTime time)
    {
        initDate = time;
        RefreshLabel();
    }

    private void RefreshLabel()
    {
        // Formatting goes through GetDateString_ToLocal each time, so a language change takes
        // effect without a new Refresh call.
        dateCaption.text = MarkersHelperShared.GetDateString_ToLocal(initDate);
    }
}
