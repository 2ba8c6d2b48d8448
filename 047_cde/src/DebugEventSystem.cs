/*
 * Draws a draggable IMGUI window titled "Console" that shows the text of the shared EventSystem.
 * Start sizes and places the window, and each OnGUI call redraws it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using aux;
#nullable enable
public class DebugEventSystem : MonoBehaviour
{
    private Rect _windowRect;
    private Vector2 _watchVarsScrollPos = Vector2.zero;

    private GUIStyle windowStyle;
    private GUIStyle textStyle;
    private const int windowId = -1112;
    [SerializeField] private EventSystem eventSystem;

    void Start()
    {
        // The singleton instance replaces any value assigned to the serialized field.
        eventSystem = Singleton<EventSystem>.Instance;
        // Size scales with the screen but never drops below 300; for example, a 1920-wide screen
        // at scale 1 gives a width of 576.
        _windowRect = new Rect(10 * UnityHelpersShared.ui3Scale, 30 * UnityHelpersShared.ui3Scale,
            Math.Max(Screen.width * UnityHelpersShared.ui3Scale * 0.3f, 300),
            Math.Max(Screen.height * UnityHelpersShared.ui3Scale * 0.5f, 300)
        );
        Debug.LogError("DebugEventSystem started");
    }

    void OnGUI()
    {
        Repaint();
    }

    private void Repaint()
    {
        // Nothing is drawn until an EventSystem has been found.
        if (eventSystem == null)
        {
            return;
        }

        // The styles are built lazily here because GUI.skin can only be used inside OnGUI.
        textStyle ??= new GUIStyle(GUI.skin.label) { fontSize = (12 * Mathf.CeilToInt(UnityHelpersShared.ui3Scale)) };
        if (windowStyle == null)
        {
            windowStyle = new GUIStyle(GUI.skin.window);
            // The font grows by the scale rounded up, so a scale of 1.5 doubles it.
            windowStyle.fontSize *= Mathf.CeilToInt(UnityHelpersShared.ui3Scale);
        }
        {
            GUI.Box(_windowRect, GUIContent.none, GUI.skin.box);
        }
        GUI.Box(_windowRect, GUIContent.none, GUI.skin.box);
        // GUI.Window returns the rectangle after any drag, and storing it keeps the new position
        // for the next frame.
        _windowRect = GUI.Window(windowId, _windowRect, MainWindow, "Console", windowStyle);
        GUI.BringWindowToFront(windowId);
    }

    private void MainWindow(int windowID)
    {
        GUILayout.BeginHorizontal();
        {
            GUILayout.BeginVertical();
            {
                _watchVarsScrollPos = GUILayout.BeginScrollView(_watchVarsScrollPos);
                {
                    GUILayout.Label(eventSystem.ToString(), textStyle);
                }
                GUILayout.EndScrollView();
            }
            GUILayout.EndVertical();
        }
        GUILayout.EndHorizontal();
        // Called last, with no arguments, so the whole window is a drag area.
        GUI.DragWindow();
    }
}
