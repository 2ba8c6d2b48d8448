// Written from its callers: the UserDialogResultEnum values they name.
public enum UserDialogResultEnum
{
    Button1,
    Button2,
    Button3,
    Button4,
    Cancel,
}
