// Written from its caller (MessageBoxPopup's colorScheme): the asset holding the header colours and icons
// of the message box, one per kind of message.
using UnityEngine;

public class MessageBoxScheme : ScriptableObject
{
    public Color InformationColor;
    public Color ErrorColor;
    public Color ConfirmationColor;
    public Color WarningColor;
    public Color SuccessColor;
    public Color NoneColor;
    public Color EmptyColor;
    public Texture2D InformationIcon;
    public Texture2D ErrorIcon;
    public Texture2D ConfirmationIcon;
    public Texture2D SuccessIcon;
    public Texture2D EmptyIcon;
}
