/*
 * Reads the right analog stick through one of two sets of Unity input axes, choosing the set from
 * the names of the connected joysticks. The first axis read runs Init, and so does any read after
 * the joystick list has changed. Init scans the names, then caches the profile flag and a snapshot
 * string of the list. While InputSpaceWare's IsSpinningBugPresent flag is set, readings can be
 * shifted by its correction constants.
 */
using UnityEngine;
public class GamepadRightAnalog
{
    /// <summary>
    /// Public so InputSystem can choose which button names to poll; every Init recomputes it.
    /// </summary>
    public static bool xbox360ProfileIsActive = false;
    private static bool inited = false;
    /// <summary>
    /// Snapshot of JoystickHash taken at the last Init; when the current value differs, the profile
    /// is detected again.
    /// </summary>
    private static string joystickHash = "";
    /// <summary>
    /// HasJoystickName matches against these entries ignoring case; one matching connected name is
    /// enough to turn the profile on.
    /// </summary>
    private static string[] xbox360JoystickNames = new string[]
    {
        "Controller (Afterglow Gamepad for Xbox 360)",
        "Controller (Batarang wired controller (XBOX))",
        "Controller (Gamepad for Xbox 360)",
        "Controller (Gamepad for Xbox One)",
        "Controller (Infinity Controller 360)",
        "Controller (Infinity Controller One)",
        "Controller (Mad Catz FPS Pro GamePad)",
        "Controller (MadCatz Call of Duty GamePad)",
        "Controller (MadCatz GamePad)",
        "Controller (MLG GamePad for Xbox 360)",
        "Controller (Razer Sabertooth Elite)",
        "Controller (Rock Candy Gamepad for Xbox 360)",
        "Controller (Xbox 360 For Windows)",
        "Controller (Xbox 360 Wireless Receiver for Windows)",
        "Controller (Xbox One For Windows)",
        "Controller (Xbox One Wireless Receiver for Windows)",
        "XBOX 360 For Windows (Controller)",
        "XBOX One For Windows (Controller)",
        "Controller (XEOX Gamepad)",
        "Controller (Gamepad F310)",
        "Controller (Rumble Gamepad F510)",
        "Controller (Wireless Gamepad F710)",
        "Logitech Rumblepad 2 USB",
        "WingMan Cordless Gamepad",
        "Xbox Bluetooth Gamepad",
        "Oculus Touch Controller - Left",
        "Oculus Touch Controller - Right",
    };


    /// <summary>
    /// Records the joystick snapshot after detection, so the next axis read compares against the
    /// list this result came from.
    /// </summary>
    public static void Init()
    {
        xbox360ProfileIsActive = false;
        xbox360ProfileIsActive = Estimatexbox360Profile();
        inited = true;
        joystickHash = JoystickHash;
    }

    /// <summary>
    /// Logs every connected name, then returns true at the first match; with no joysticks, or none
    /// matching, the profile stays off.
    /// </summary>
    private static bool Estimatexbox360Profile()
    {
        var joysticks = Input.GetJoystickNames();
        for (int i = 0; i < joysticks.Length; i++)
        {
            Debug.Log(string.Format("Found gamepad: {0}", joysticks[i]));
        }
        for (int i = 0; i < joysticks.Length; i += 1)
        {
            if (HasJoystickName(joysticks[i]))
            {
                return true;
            }
        }
        return false;
    }

    private static bool HasJoystickName(string joystickName)
    {
        if (xbox360JoystickNames != null)
        {
            // Accepts either an exact list entry ignoring case or any name whose lowercase form
            // contains the substring tested here, so unlisted variants can still match.
            if (System.Linq.Enumerable.Contains(xbox360JoystickNames, joystickName, System.StringComparer.OrdinalIgnoreCase) || joystickName.ToLower().Contains("xbox"))
            {
                Debug.Log(string.Format("Gamepad: {0} matches xbox360 profile", joystickName));
                return true;
            }
        }
        return false;
    }
    public static float GetXAxis(bool adjusted = true)
    {
        if (!inited)
        {
            Init();
        }
        // Re-detects when a controller is plugged in, unplugged or renamed between reads, because
        // the snapshot string then differs.
        if (joystickHash != JoystickHash)
        {
            Init();
        }
        float correction = 0;
        // With adjusted false the raw value is returned. DetermineIsSpinningBugPresent relies on
        // this to test the reading without the correction its own result would switch on. Example:
        // a raw X equal to spinningCorrectionX while the flag is set returns 0.
        if (adjusted)
        {
            if (InputSpaceWare.IsSpinningBugPresent)
            {
                correction = InputSpaceWare.spinningCorrectionX;
            }
        }
        if (xbox360ProfileIsActive)
        {
            return Input.GetAxis("360RightAnalogX") - correction;
        }
        else
        {
            return Input.GetAxis("RightAnalogX") - correction;
        }
    }

    /// <summary>
    /// Same steps as GetXAxis, using the Y axes and spinningCorrectionY.
    /// </summary>
    public static float GetYAxis(bool adjusted = true)
    {
        if (!inited)
        {
            Init();
        }
        if (joystickHash != JoystickHash)
        {
            Init();
        }
        float correction = 0;
        if (adjusted)
        {
            if (InputSpaceWare.IsSpinningBugPresent)
            {
                correction = InputSpaceWare.spinningCorrectionY;
            }
        }
        if (xbox360ProfileIsActive)
        {
            return Input.GetAxis("360RightAnalogY") - correction;
        }
        else
        {
            return Input.GetAxis("RightAnalogY") - correction;
        }
    }

    /// <summary>
    /// Joystick count plus the comma-joined names; for example, two pads named A and B give "2: A,
    /// B". Equal strings mean no re-detection.
    /// </summary>
    static string JoystickHash
    {
        get { return $"{Input.GetJoystickNames().Length}: {string.Join(", ", Input.GetJoystickNames())}"; }
    }
}
