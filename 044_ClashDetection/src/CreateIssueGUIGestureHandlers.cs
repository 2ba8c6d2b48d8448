/*
 * Extends the GUI gesture handler for the issue markup screen by registering extra areas as
 * runtime blockers. Awake adds each shape inspector's own element and its comboboxes, one
 * inspector at a time. It also adds the web camera photo taker's container, either at once or
 * later, when that singleton is created.
 */
using aux;
using iGUI;
using UnityEngine;

public class CreateIssueGUIGestureHandlers : GUIGesturesHandler
{
    [SerializeField]
    private GUICreateIssueMarkup manager;

    protected override void Awake()
    {
        // The base setup runs before any of the extra blocker containers are added.
        base.Awake();

        // The web camera container may not exist yet, so this call either adds it now or waits for
        // the singleton to appear.
        AddWebCamScreenRuntimeBlocker();

        // Each inspector contributes two things: its own iGUIElement and every combobox it
        // returns, so that an open dropdown list also counts as a blocker.
        runtimeblockContainers.Add(manager.rectInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.rectInspector.GetComboboxes());
        runtimeblockContainers.Add(manager.arrowInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.arrowInspector.GetComboboxes());
        runtimeblockContainers.Add(manager.textInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.textInspector.GetComboboxes());
        runtimeblockContainers.Add(manager.calloutInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.calloutInspector.GetComboboxes());
        runtimeblockContainers.Add(manager.ellipseInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.ellipseInspector.GetComboboxes());
        runtimeblockContainers.Add(manager.polygonInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.polygonInspector.GetComboboxes());
        runtimeblockContainers.Add(manager.penInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.penInspector.GetComboboxes());
        runtimeblockContainers.Add(manager.stampPinInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.stampPinInspector.GetComboboxes());
        runtimeblockContainers.Add(manager.regularPinInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.regularPinInspector.GetComboboxes());
        runtimeblockContainers.Add(manager.commonInspector.GetComponent<iGUIElement>());
        runtimeblockContainers.AddRange(manager.commonInspector.GetComboboxes());
    }

    /// <summary>
    /// Unsubscribing first stops the handler from being attached twice across repeated calls. If
    /// the singleton already exists, its container is added and the method stops. Otherwise it
    /// subscribes to OnInstantiated and runs again when the instance is created. On that second run
    /// it removes its own subscription, so the container is added only once.
    /// </summary>
    void AddWebCamScreenRuntimeBlocker()
    {
        Singleton<WebCameraPhotoTaker>.OnInstantiated -= AddWebCamScreenRuntimeBlocker;

        if (Singleton<WebCameraPhotoTaker>.IsInstantiated())
        {
            runtimeblockContainers.Add(Singleton<WebCameraPhotoTaker>.Instance.container);
            return;
        }

        Singleton<WebCameraPhotoTaker>.OnInstantiated += AddWebCamScreenRuntimeBlocker;
    }
}
