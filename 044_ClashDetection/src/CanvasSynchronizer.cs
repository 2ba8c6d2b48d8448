/*
 * Keeps the attached Canvas enabled only while its parent passes UIHelper.IsVisible, rechecking
 * every frame, including in edit mode.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(Canvas))]
public sealed class CanvasSynchronizer : MonoBehaviour
{
    private Canvas canvas;

    private void Awake()
    {
        canvas = GetComponent<Canvas>();
    }

    private void OnEnable()
    {
        // With no parent the component switches itself off, so Update and Synchronize never run.
        enabled = transform.parent != null;
    }

    private void Update()
    {
        Synchronize();
    }

    void Synchronize()
    {
        canvas.enabled = UIHelper.IsVisible(transform.parent);
    }
}
