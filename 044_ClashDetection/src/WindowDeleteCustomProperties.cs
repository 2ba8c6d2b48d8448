/*
 * Drives a confirmation dialog for deleting custom properties. Show stores a callback, picks one
 * of two labels and enables the canvas. Delete reports true and Cancel reports false through that
 * callback, and either button then hides the dialog. The visibility property, registered with the
 * UI message helper, mirrors the canvas state.
 */
using iGUI;
using System;
using UnityEngine;
using aux;

#nullable enable
public class WindowDeleteCustomProperties
{
    WindowDeleteCustomPropertiesViewer viewer => Singleton<WindowDeleteCustomPropertiesViewer >.Instance;
    Action<bool> callback;

    EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    public WindowDeleteCustomProperties()
    {
        viewer.DeleteBtn.onClick.AddListener(OnDeleteBtn_Clicked);
        viewer.CancelBtn.onClick.AddListener(OnCancelBtn_Clicked);

        iGUIHelper.RegisterUI5Msg(VisibleProp);
    }

    /// <summary>
    /// The callback runs before the dialog is hidden; it receives true only from this button.
    /// </summary>
    void OnDeleteBtn_Clicked()
    {
        callback?.Invoke(true);
        Hide();
    }

    void OnCancelBtn_Clicked()
    {
        callback?.Invoke(false);
        Hide();
    }

    void Hide()
    {
        viewer.canvas.enabled = false;
        VisibleProp.Value = false;
    }

    /// <summary>
    /// A later call replaces the stored callback, so only the most recent caller is notified.
    /// </summary>
    public void Show(bool hasCategories, Action<bool> callback)
    {
        this.callback = callback;

        // Exactly one label is shown: the categories text when hasCategories is true, otherwise
        // the properties-only text.
        viewer.DeleteOnlyPropsLabel.SetActive(!hasCategories);
        viewer.DeletePropsAndCategoriesLabel.SetActive(hasCategories);

        viewer.canvas.enabled = true;
        VisibleProp.Value = true;
        HelperV5.HackRefreshCanvasPixelPerfect(viewer.gameObject);
    }
}
