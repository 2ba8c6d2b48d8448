/*
 * Holds the editor's UI objects that CreateSheetPortManager wires up and shows.
 */
using UnityEngine;
using UnityEngine.UI;

public class CreateSheetPortUI : MonoBehaviour
{
	public GameObject Container;

	public Text InstructionCaption;
	public Text WarningCaption;
	public Button ButtonDone;
	public Button ButtonCancel;
	public Button ButtonRemoveAll;

	public GUIGesturesHandler5 GesturesHandler5;
}
