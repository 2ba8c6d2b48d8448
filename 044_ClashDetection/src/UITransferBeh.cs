/*
 * An empty component marked to run in edit mode; it declares no members.
 */
using UnityEngine;
using ui;
using ui.common;
using ui.text;
using iGUI;

[ExecuteInEditMode]
public class UITransferBeh : MonoBehaviour {
}
