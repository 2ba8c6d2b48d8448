/*
 * Wraps Unity's system copy buffer for copying and pasting text, optionally showing a localized
 * copied toast at an optional rect; image paste is unsupported, so HasImageToPaste is false and
 * GetImageToPaste calls back with null.
 */
using System;
using UnityEngine;
using aux;
using Notifications;

public static class ClipboardHelper
{
    public static bool HasTextToPaste => !string.IsNullOrEmpty(GUIUtility.systemCopyBuffer);
    public static bool HasImageToPaste => false;

    public static void CopyTextToClipboard(string text, bool notification = true, Rect? customRect = null)
    {
        GUIUtility.systemCopyBuffer = text;

        if (notification)
        {
            string message = UserText.GetLocalizedString("Common.Copied");
            ToastNotificationManager.Instance.ShowBasic(message, ToastNotificationManager.DefaultColor, customRect);
        }
    }

    public static string GetTextToPaste() => GUIUtility.systemCopyBuffer;

    public static void GetImageToPaste(Action<Texture2D> callback)
    {
        callback?.Invoke(null);
    }
}
