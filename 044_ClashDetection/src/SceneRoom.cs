/*
 * Holds the container, icon panel and text label of an iGUI room label.
 */
using UnityEngine;
using iGUI;

public class SceneRoom : MonoBehaviour
{
    public iGUIElement container;
    public iGUIPanel icon;
    public iGUILabel label;
}
