/*
 * Publishes in the static count how many keys are held. It is refreshed at most once per frame,
 * however many KeysCounter instances call FetchKeys from Update.
 */
using UnityEngine;

namespace aux
{
    public sealed class KeysCounter : MonoBehaviour
    {
        private static readonly KeyCode[] keys = (KeyCode[])System.Enum.GetValues(typeof(KeyCode));

        public static int count { get; private set; }
        private static int fetchingFrame = -1;

        private static void FetchKeys()
        {
            if (fetchingFrame == Time.frameCount)
                return;

            count = 0;
            fetchingFrame = Time.frameCount;

            // count stays 0 on frames where no key was newly pressed, even while keys are held.
            if (!Input.anyKeyDown)
                return;

            for (var i = 0; i < keys.Length; i++)
            {
                if (Input.GetKey(keys[i]))
                    count++;
            }
        }

        private void Update()
        {
            FetchKeys();
        }
    }
}
