/*
 * Shows or hides the popup by switching its whole GameObject on or off.
 */
using UnityEngine;

namespace documents.v2 {
    public class ApplySortingPopup : MonoBehaviour
    {
        public void SetIsVisible(bool value)
        {
            this.gameObject.SetActive(value);
        }
    }
}
