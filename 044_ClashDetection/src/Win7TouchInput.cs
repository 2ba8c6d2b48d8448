/*
 * Decides once, on Windows player or editor builds, whether touch input is available, from legacy
 * touch support or a command-line flag, then caches and logs the result.
 */
using aux;
using UnityEngine;
using UnityEngine.InputSystem;

public static class Win7TouchInput
{
    private static bool isCheckExist = false;
    private static bool isExist = false;
    private static bool? touchForced;
    public static bool IsExist
    {
        get
        {
            // Elsewhere the cache flag stays unset, so every call rechecks the platform and
            // returns false.
            if (!isCheckExist)
            {
                if (Application.platform == RuntimePlatform.WindowsPlayer
                    || Application.platform == RuntimePlatform.WindowsEditor)
                {
#pragma warning disable CS0618

                    // CS0618 is suppressed because the legacy Input class is marked obsolete.
                    isExist = Input.touchSupported || IsTouchForced;

#pragma warning restore CS0618

                    isCheckExist = true;
                    LogAfterAppStarts.Log($"TouchInput exist: {isExist}\n" +
                    $"touchSupported: {Input.touchSupported}, " +
                    $"multiTouchEnabled: {Input.multiTouchEnabled}\n" +
                    $" Forced: {IsTouchForced}");
                }
            }
            return isExist;
        }
    }

    private static bool IsTouchForced
    {
        get
        {
            if (!touchForced.HasValue)
            {
                foreach (string s in PlatformHelper.CommandLineArguments)
                {
                    // This is a substring match, so an argument like "-force-touchscreen" also
                    // counts.
                    if (s.Contains("-force-touch"))
                    {
                        return (bool)(touchForced = true);
                    }
                }
                // False is cached only after every argument has been scanned.
                touchForced = false;
            }
            return (bool)touchForced;
        }
    }
}
