/*
 * Payloads for movement, rotation and gyroscope axis changes, plus a resolution change with no
 * fields. GyroscopeController fills GyroAxesChange with the degrees turned in one frame.
 */
using UnityEngine;

public class MovementAxesChange : EventBase<MovementAxesChange>
{
    public Vector2 stateAxes;
}
public class RotationAxesChange : EventBase<RotationAxesChange>
{
    public Vector2 stateAxes;

    public override string ToString()
    {
        return string.Format("RotationAxesChange, {0}", stateAxes);
    }
}
//GYRO
public class GyroAxesChange : EventBase<GyroAxesChange>
{
    public Vector2 stateAxes;

    public override string ToString()
    {
        return string.Format("GyroAxesChange, {0}", stateAxes);
    }
}
public class ResolutionChange : EventBase<ResolutionChange>
{

}
