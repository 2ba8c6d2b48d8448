/*
 * Marks an iGUIElement for row layout with a sort order and an IgnoreLayout flag. Its setter
 * raises OnIgnoreLayoutChanged only when the value actually changes.
 */
using System;
using UnityEngine;
using iGUI;

public class MyLayoutElement : MonoBehaviour
{
    public event Action OnIgnoreLayoutChanged = ()=>{};

    public bool IgnoreLayout
    {
        get
        {
            return _ignoreLayout;
        }
        set
        {
            if (_ignoreLayout != value)
            {
                _ignoreLayout = value;
                OnIgnoreLayoutChanged();
            }
        }
    }
    [SerializeField]
    private bool _ignoreLayout;

    [SerializeField]
    public iGUIElement element;

    [SerializeField]
    public int order;
}
