// Written from its caller (MessageBoxPopup's colorScheme): the asset holding the header colours of
// the message box, one per kind of message.
using UnityEngine;

public class MessageBoxScheme : ScriptableObject
{
    public Color InformationColor;
    public Color ErrorColor;
    public Color ConfirmationColor;
    public Color WarningColor;
    public Color SuccessColor;
}
