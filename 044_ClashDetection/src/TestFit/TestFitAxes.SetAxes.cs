// Written from its callers: the rest of TestFitAxes, which sets the three axes from a forward and an
// up direction (right completes them) and tells the gizmos and the input panel.
using UnityEngine;

namespace TestFit
{
    public sealed partial class TestFitAxes
    {
        private void SetAxes(Vector3 forward, Vector3 up)
        {
            var right = Vector3.Cross(up, forward);
            axes[ForwardIndex] = new Axis(forward, up, forwardColor);
            axes[UpIndex] = new Axis(up, forward, upColor);
            axes[RightIndex] = new Axis(right, up, rightColor);
            OnAxesChanged?.Invoke();
        }
    }
}
