/*
 * Exposes the Text component that the controller writes its caption into.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class NoEvvirelPlusPanelView : MonoBehaviour
    {
        public Text Caption;
    }
}
