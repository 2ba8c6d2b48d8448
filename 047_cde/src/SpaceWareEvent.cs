/*
 * Payload carrying move and rotate vectors and a buttons bit mask; the constants are bit positions
 * that ToString turns into names.
 */
using UnityEngine;
using ralveto;

public class SpaceWareEvent : EventBase<SpaceWareEvent>
{
    public Vector3 move;
    public Vector3 rotate;
    public int buttons;
    
    public const int FIT_BIT = 31;
    public const int DIALOG_BIT = 30;
    public const int OBJECT_BIT = 13;
    public const int CAMERA_BIT = 14;
    public const int TARGET_BIT = 15;
    public const int HELICOPTER_BIT = 16;
    public const int TOP_BIT = 3;
    public const int RIGHT_BIT = 6;
    public const int FRONT_BIT = 5;

    /// <summary>
    /// Names of set bits are joined without separators, in the order checked, and bits without a
    /// constant are ignored. Example: buttons 40 (bits 3 and 5) gives "TOP_BITFRONT_BIT". 1
    /// &lt;&lt; 31 is the sign bit, so a negative mask with only that bit gives "FIT_BIT".
    /// </summary>
    public override string ToString()
    {
        string btnsStr = string.Empty;
        if ((buttons & (1 << FIT_BIT)) != 0)
            btnsStr += "FIT_BIT";
        if ((buttons & (1 << DIALOG_BIT)) != 0)
            btnsStr += "DIALOG_BIT";
        if ((buttons & (1 << OBJECT_BIT)) != 0)
            btnsStr += "OBJECT_BIT";
        if ((buttons & (1 << CAMERA_BIT)) != 0)
            btnsStr += "CAMERA_BIT";
        if ((buttons & (1 << TARGET_BIT)) != 0)
            btnsStr += "TARGET_BIT";
        if ((buttons & (1 << HELICOPTER_BIT)) != 0)
            btnsStr += "HELICOPTER_BIT";
        if ((buttons & (1 << TOP_BIT)) != 0)
            btnsStr += "TOP_BIT";
        if ((buttons & (1 << RIGHT_BIT)) != 0)
            btnsStr += "RIGHT_BIT";
        if ((buttons & (1 << FRONT_BIT)) != 0)
            btnsStr += "FRONT_BIT";
            
        return string.Format("move: {0}, rotate: {1}, buttons: {2}", move, rotate, btnsStr);
    }
}
