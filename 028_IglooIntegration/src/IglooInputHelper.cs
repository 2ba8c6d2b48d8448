/*
 * Turns gamepad, standard-axis and keyboard input into horizontal and vertical movement values,
 * and RefreshKeys must run first so the keyboard fallbacks use the intended keys.
 */
using UnityEngine;

namespace IglooIntegration
{
    public static class IglooInputHelper
    {
        // Key mappings
        static KeyCode keyForward;
        static KeyCode keyBack;
        static KeyCode keyLeft;
        static KeyCode keyRight;

        /// <summary>
        /// Stores the keys both axis readers fall back on; until this runs, the fields hold
        /// KeyCode's default value.
        /// </summary>
        public static void RefreshKeys(KeyCode forward, KeyCode back, KeyCode left, KeyCode right)
        {
            keyForward = forward;
            keyBack = back;
            keyLeft = left;
            keyRight = right;
        }

        // Reads the gamepad axis, then the standard axis, then the mapped keys
        public static float GetHorizontalAxis()
        {
            float x = Input.GetAxis("HorizontalGamepad");
            // Falls through only on exactly zero, so any nonzero gamepad reading, even 0.01, hides
            // the other sources.
            if (x == 0)
                x = Input.GetAxis("Horizontal");
            if (x == 0)
            {
                // If both keys are held, left wins and x is -1; keys give only -1, 0 or 1.
                if (Input.GetKey(keyLeft)) x = -1f;
                else if (Input.GetKey(keyRight)) x = 1f;
            }
            return x;
        }
        public static float GetVerticalAxis()
        {
            float y = Input.GetAxis("VerticalGamepad");
            if (y == 0)
                y = Input.GetAxis("Vertical");
            if (y == 0)
            {
                // Mirrors the horizontal order, so holding back and forward together yields -1.
                if (Input.GetKey(keyBack)) y = -1f;
                else if (Input.GetKey(keyForward)) y = 1f;
            }
            return y;
        }
    }
}
