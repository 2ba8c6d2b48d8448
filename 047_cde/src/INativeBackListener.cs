// Written from its caller NativeBackListenersStack: a screen that handles the Android back button while it is on top.
public interface INativeBackListener
{
    void HandleAndroidNativeBack();
}
