/*
 * An edit-mode tool that logs the transform hierarchy below its object to the console, along with
 * the component types each object carries, leaving out a fixed list of common types. Ticking
 * search in the inspector runs one pass on the next Update. Ticking searchAndSelfRemove also runs
 * one pass and then removes the component. Awake logs an error when it runs in play mode.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class UIScripsSearch : MonoBehaviour
{
    [SerializeField]
    bool search;
    [SerializeField]
    bool searchAndSelfRemove;

    void Awake()
    {
        if (Application.isPlaying)
            Debug.LogError("remove me", this);
    }

    void Update()
    {
        // Names are compared with GetType().ToString(), which is the full type name including
        // namespace, so entries must be written that way. The list is rebuilt on every Update.
        var ignore = new List<string>() { "UIScripsSearch",
                                          "UnityEngine.Transform", 
                                          "iGUI.iGUIPanel",
                                          "iGUI.iGUIContainer", 
                                          "ui.common.Element", 
                                          "ui.common.Area",
                                          "ui.common.StyleController",
                                          "ui.common.SchemeController",
                                          "ui.common.ToggleButton",
                                          "ui.common.ToggleButton2",
                                          "ui.common.ToggleStyleController",
                                          "iGUI.iGUIDisableCompletedAction",
                                          "iGUI.iGUIEnableCompletedAction",
                                          "ui.iGUIScrollViewExtented",
                                          "ScrollSyncronization",
                                          "ui.common.TitleWidthChanger",
                                          "ui.text.OnelineField",
                                          "SimpleFilterViewImpl",
                                          "ComplexToggle",
                                          "ui.common.ComplexStyleController",
                                          "ui.common.RadioGroup",
                                          "ui.common.RadioGroupItem",
                                          "ui.common.TransparencyAnimation",
                                          "ui.common.TextureAnimation",
                                          "ui.common.ui3ElementLayout",
                                          "iGUI.iGUIImage",
                                          "iGUI.iGUILabel",
                                          "ui.common.ExpandableComboBox",
                                          "ui.common.ui3ContentSizeFitter",
                                          "ui.text.InputFieldStyleController",
                                          "iGUIElementController",
                                          "ui.common.ui3TextContentSizeFitter",
                                          "ui6.CustomHeightListBuilderIGUI",
                                          "ui.common.ResetTextControlAction",
        };

        if (search || searchAndSelfRemove)
        {
            int level = 0;
            TraverseHierarchy(this.transform, level, ignore);
            // search is cleared after one pass so the log is not repeated on every frame.
            search = false;

            if (searchAndSelfRemove)
            {
                searchAndSelfRemove = false;
                // DestroyImmediate is used because Destroy is not allowed in edit mode.
                DestroyImmediate(this);
            }
        }
    }

    /// <summary>
    /// Depth-first: each object is logged before its children, and level counts the depth from this
    /// object, which is level 0.
    /// </summary>
    void TraverseHierarchy(Transform t, int level, List<string> ignore)
    {

        LogObject(level, ignore, t);
        {
            foreach (Transform child in t.transform)
            {
                TraverseHierarchy(child, level+1, ignore);
            }
        }
    }

    private static void LogObject(int level, List<string> ignore, Transform child)
    {
        var components = child.GetComponents<Component>();

        // Three spaces per level, so level 2 is indented by 6 spaces.
        var levelStr = new string(' ', 3 * level);

        var typesStr = string.Empty;

        foreach (var component in components)
        {
            var typeStr = component.GetType().ToString();

            if (!ignore.Contains(typeStr))
            {
                // The first kept name follows ": " and each later one follows ", ", so Camera plus
                // AudioListener gives ": UnityEngine.Camera, UnityEngine.AudioListener".
                if (string.IsNullOrEmpty(typesStr))
                    typesStr += ": " + typeStr;
                else
                    typesStr += ", " + typeStr;

            }
        }

        var str = string.Empty;

        str += levelStr;

        // An object whose types are all ignored shows only its name; otherwise its types follow in
        // yellow rich text.
        if (string.IsNullOrEmpty(typesStr))
            str += child.name;
        else
            str += child.name + "<color=yellow>" + typesStr + "</color>";

        // Passing the object as context lets the console highlight it when the log entry is
        // selected.
        Debug.Log(str, child);
    }

}
