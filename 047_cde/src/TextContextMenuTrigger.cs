/*
 * Opens text context menus on a double-click and holds the one active menu context. While a
 * context is active, Update only waits for its IsDone and then releases it. Otherwise, while the
 * application has focus, it watches for double-clicks and offers the position to the receivers.
 * Trigger opens a given context directly. SetActive(false) and CancelCurrentContext abort any
 * pending detection and release the open context.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;

public class TextContextMenuTrigger : MonoBehaviour
{
    public static TextContextMenuTrigger Instance => Singleton<TextContextMenuTrigger>.Instance;
    private ITextContextMenuContext currentContext;
    private DoubleClickDetector doubleClickDetector = new DoubleClickDetector();
    private List<TextContextMenuReceiver> receivers = new List<TextContextMenuReceiver>();

    public void SetActive(bool active)
    {
        // A disabled component gets no Update, so no new double-clicks are detected.
        enabled = active;
        if (!active)
        {
            AbortTrigger();
            if (currentContext != null)
            {
                currentContext.Release();
                currentContext = null;
            }
        }
    }

    public void Trigger(ITextContextMenuContext context)
    {
        AbortTrigger();
        currentContext = context;
        currentContext.Activate(SingletonShared<ITextContextMenuView>.Instance);
    }

    public void CancelCurrentContext()
    {
        AbortTrigger();
        if (currentContext != null)
        {
            currentContext.Release();
            currentContext = null;
        }
    }

    public void RegisterReceiver(TextContextMenuReceiver receiver)
    {
        // Inserting at the front makes the most recently registered receiver take precedence.
        receivers.Insert(0, receiver);
    }

    public void UnregisterReceiver(TextContextMenuReceiver receiver)
    {
        receivers.Remove(receiver);
    }

    private void Update()
    {
        if (currentContext != null)
        {
            if (currentContext.IsDone)
            {
                currentContext.Release();
                currentContext = null;
            }
            return;
        }

        // Losing focus aborts the detector's pending state instead of checking for a click.
        if (!Application.isFocused)
        {
            AbortTrigger();
            return;
        }

        if (doubleClickDetector.CheckForDoubleClick(out var mouseUiPos))
        {
            TryReceiveContextMenu(mouseUiPos);
        }
    }

    private void TryReceiveContextMenu(Vector2 mouseUiPos)
    {
        // Receivers are asked in list order. The first to return true has its context activated,
        // and the rest are not asked.
        foreach (var receiver in receivers)
        {
            if (receiver.TryReceiveContextMenu(mouseUiPos, out currentContext))
            {
                currentContext.Activate(SingletonShared<ITextContextMenuView>.Instance);
                return;
            }
        }
    }

    public void AbortTrigger()
    {
        doubleClickDetector.AbortTrigger();
    }
}
