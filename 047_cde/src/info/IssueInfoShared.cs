/*
 * Shows toast notifications when a grid or location value is opened. Each message comes from a
 * localized format string, and its placeholder receives the value.
 */
using System;
using Notifications;

namespace info
{
    public static class IssueInfoShared
    {
        /// <summary>
        /// BuildGridString combines the grid pair into a single value before formatting.
        /// </summary>
        public static void ShowOpenGridNotification(string gridX, string gridY)
        {
			string format = aux.UserText.GetLocalizedString("IssueTracker.Info.OpenGridNotification");
            string gridValue = MarkersHelperShared.BuildGridString(gridX, gridY);
            ToastNotificationManager.Instance.ShowBasic(string.Format(format, gridValue));
        }

        /// <summary>
        /// Each location type maps to its own localization key. Any other enum value throws
        /// ArgumentOutOfRangeException before a toast is shown.
        /// </summary>
        public static void ShowOpenLocationNotification(IssueLocationPropType locationType, string value)
        {
            string key;
            switch (locationType)
            {
                case IssueLocationPropType.Level:
                    key = "IssueTracker.Info.OpenLevelNotification";
                    break;
                case IssueLocationPropType.Room:
                    key = "IssueTracker.Info.OpenRoomNotification";
                    break;
                case IssueLocationPropType.Space:
                    key = "IssueTracker.Info.OpenSpaceNotification";
                    break;
                case IssueLocationPropType.Area:
                    key = "IssueTracker.Info.OpenAreaNotification";
                    break;
                case IssueLocationPropType.Zone:
                    key = "IssueTracker.Info.OpenZoneNotification";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("locationType", locationType, null);
            }

            string format = aux.UserText.GetLocalizedString(key);
            ToastNotificationManager.Instance.ShowBasic(string.Format(format, value));
        }

    }
}
