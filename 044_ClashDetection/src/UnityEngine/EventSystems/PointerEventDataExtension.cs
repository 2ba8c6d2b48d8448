using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// A set of features to make compatiblity between VR and UI work
    /// easier.
    /// </summary>
    public static class PointerEventDataExtension
    {
        /// <summary>
        /// Is a PointerEventData a VR event, being dispatched from an instance of VR_InputSourceModule
        /// </summary>
        /// <param name="pointerEventData">The pointer event data to check if IsVR.</param>
        /// <returns>Is the data generated from the VR_InputSourceModule.</returns>
        public static bool IsVRPointer(this PointerEventData pointerEventData)
        {
            // True only for OVRPointerEventData or a subclass of it; ordinary mouse and touch
            // event data return false.
            return pointerEventData is OVRPointerEventData;
        }

        /// <summary>
        /// Get the VR ray of the PointerEventData.
        /// This will only work if eventData.IsVRPointer() is true. See IsVR.
        /// </summary>
        /// <param name="pointerEventData">The PointerEventData.</param>
        /// <returns>The ray attached to the event data, in world space.</returns>
        public static Ray GetRay(this PointerEventData pointerEventData)
        {
            // Callers must check IsVRPointer first: for any other event data the as cast yields
            // null and reading the field throws a NullReferenceException.
            return (pointerEventData as OVRPointerEventData).worldSpaceRay;
        }

        /// <summary>
        /// Get the swipe start that works for VR events.
        /// </summary>
        /// <param name="pointerEventData">The PointerEventData.</param>
        /// <returns>The VR start point for the swipe.</returns>
        public static Vector2 GetSwipeStart(this PointerEventData pointerEventData)
        {
            // Same precondition as GetRay; SetSwipeStart below also needs VR event data.
            return (pointerEventData as OVRPointerEventData).swipeStart;
        }

        /// <summary>
        /// Set the swipe start position for a PointerEventData.
        /// </summary>
        /// <param name="pointerEventData">The PointerEventData.</param>
        /// <param name="start">The swipe start position.</param>
        public static void SetSwipeStart(this PointerEventData pointerEventData, Vector2 start)
        {
            (pointerEventData as OVRPointerEventData).swipeStart = start;
        }
    }
}
