// Written from its callers: what the zoom buttons call on the current sheet/image view.
public interface IZoomButtonsHandler
{
    void Fit();
    void ZoomIn();
    void ZoomOut();
}
