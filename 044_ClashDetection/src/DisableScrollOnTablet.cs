/*
 * Empty component that requires an extended scroll view on its object.
 */
#pragma warning disable 0649

using iGUI;
using UnityEngine;



[RequireComponent(typeof(ui.iGUIScrollViewExtented))]
public class DisableScrollOnTablet : MonoBehaviour
{
}
