/*
 * Each frame disables a scrollbar and its graphic when its handle fills the whole track, that is
 * when size is within 0.0001 of 1.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Scrollbar))]
public class ScrollBarVisibility : MonoBehaviour
{
    Scrollbar scrollbar;

    void Awake()
    {
        scrollbar = GetComponent<Scrollbar>();
    }

    private void Update()
    {
        var enable = Mathf.Abs(scrollbar.size - 1) > 0.0001f;
        scrollbar.enabled = enable;
        scrollbar.targetGraphic.enabled = enable;
    }
}
