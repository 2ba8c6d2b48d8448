/*
 * Dims a CanvasGroup while it is not interactable by reapplying one of two serialized alpha values
 * every frame, in edit mode too, so the fade follows the interactable flag without any callbacks.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))]
[ExecuteInEditMode]
public sealed class CanvasGroupLowlighter : MonoBehaviour
{
    [SerializeField] float noninteractibleAlpha = 0.47f;
    [SerializeField] float interactibleAlpha    = 1f;

    private CanvasGroup canvasGroup;

    void Awake()
    {
        canvasGroup = GetComponent< CanvasGroup >();
    }

    void Start()
    {
        Refresh();
    }

    void Update()
    {
        Refresh();
    }

    public void Refresh()
    {
        canvasGroup.alpha = canvasGroup.interactable ? interactibleAlpha : noninteractibleAlpha;
    }
}
