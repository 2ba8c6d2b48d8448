// Written from its callers: a message box that decides by itself when its countdown runs out.
public interface IMessageBoxWithCountDown
{
    public enum Decision
    {
        Continue,
        Revert,
        Custom,
    }
}
