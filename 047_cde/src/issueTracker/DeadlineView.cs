/*
 * Shows a short caption and icon for a deadline that falls within a week of today, and hides
 * itself otherwise through the base class's SetIsActive. Dates are compared as local calendar
 * days.
 */
using aux;
using System;
using JetBrains.Annotations;
using UnityEngine.UI;
using vim;
using UnityEngine;
using Color = UnityEngine.Color;

namespace issueTracker
{
  public class DeadlineView : IconLayoutElementBase
  {
    private const int maxDays = 7;

    [SerializeField] private GameObject iconSoon;
    [SerializeField] private GameObject iconLate;
    [SerializeField] private Text daysCaption;
    [SerializeField] private Color colorSoon;
    [SerializeField] private Color colorLate;


    public void Refresh(DateTime deadline)
    {
      // Converting to local time and dropping the time of day makes the difference a count of
      // whole days.
      deadline = deadline.ToLocalTime().Date;
      var now = DateTime.Today;
      // The difference is absolute, so past and future deadlines share the 7-day window; a
      // deadline 3 days ago gives diff 3.
      var diff = Mathf.Abs((deadline - now).Days);

      bool isBadge = false;
      var textColor = colorLate;
      string text = string.Empty;
      var isShown = true;

      if (diff > maxDays)
      {
        isShown = false;
      }
      else if (deadline == now)
      {
        text = UserText.Today;
        isBadge = true;
      }
      else if (now < deadline)
      {
        // For a deadline tomorrow, diff is 1, so the caption is Tomorrow, with the soon icon and
        // the soon colour.
        text = GetSoonCaption(diff);
        textColor = colorSoon;
      }
      else
      {
        // Today and past deadlines use the late icon and keep the default late colour.
        isBadge = true;
        text = GetLateCaption(diff);
      }

      SetIsActive(isShown);

      if (IsActive)
      {
        iconSoon.SetActive(!isBadge);
        iconLate.SetActive(isBadge);
        daysCaption.text = text;
        daysCaption.color = textColor;
      }
    }

    private static string GetSoonCaption(int dif) => dif == 1 ? UserText.Tomorrow : string.Format(UserText.XDaysShortFormat, dif);
    private static string GetLateCaption(int dif) => dif == 1 ? UserText.Yesterday : string.Format(UserText.XDaysShortFormat, dif);
  }
}
