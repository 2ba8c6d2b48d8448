/*
 * An edit-mode component whose Update clears the run flag that RunNextUpdate or the inspector
 * sets. TraverseHierarchy walks the descendants, and CheckWrapInLabel logs each Element whose
 * label text holds a line break, counting it in fixablePlaceholders.
 */
using System;
using System.Linq;
using ui;
using ui.common;
using UnityEngine;

[ExecuteInEditMode]
public class ui3WrapErrors : MonoBehaviour {

    [SerializeField]
    bool run;

    int fixablePlaceholders;

    public void RunNextUpdate() {
        run = true;
    }

    void Start() {
    }

    void Update() {

        if (run) {
            run = false;
        }
    }

    void Run() {
    }


    /// <summary>
    /// Visits the children of t and all their descendants, but not t itself.
    /// </summary>
    void TraverseHierarchy(Transform t) {
        foreach (Transform child in t.transform) {
            CheckWrapInLabel(child);
            TraverseHierarchy(child);
        }
    }

    void CheckWrapInLabel(Transform t) {
        Element el = t.GetComponent<Element>();
        if (el == null) return;
        string label = el.label.text;
        if (label.Contains("\n") || label.Contains("\r")) {
            Debug.LogFormat("Potentioal wrap error in {0}\n{1}", el.FullName, label);
            fixablePlaceholders++;
        }
    }

}
