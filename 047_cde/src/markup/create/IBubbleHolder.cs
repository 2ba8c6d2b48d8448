/*
 * Controls a bubble through three setters: its animation state, its Vector3 position and its
 * visibility.
 */
using UnityEngine;

namespace markup.create
{
    public interface IBubbleHolder
    {
        void SetAnimationState(bool value);
        void SetPosition(Vector3   position);
        void SetVisible(bool value);
    }
}
