/*
 * Stores a gap value and defers relayout: assigning a different Value sets a dirty flag, and
 * Update calls the subclass's UpdateLayout once, then clears the flag.
 */
using UnityEngine;

internal abstract class LayoutChangable : MonoBehaviour
{
    /// <summary>
    /// Bottom gap height, in pixels.
    /// </summary>
    public int Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            FireNeedUpdateLayout();
        }
    }

    /// <summary>
    /// Bottom gap height, in pixels.
    /// </summary>
    protected int _value;

    private bool _doesNeedUpdateLayout;

    private void Update()
    {
        // While UIHelper.IsVisible reports false the flag stays set, so pending layout runs on a
        // later frame once it reports true.
        if (!UIHelper.IsVisible(transform)) return;
        if (!_doesNeedUpdateLayout) return;

        UpdateLayout();
        _doesNeedUpdateLayout = false;
    }

    protected abstract void UpdateLayout();

    private void FireNeedUpdateLayout()
    {
        _doesNeedUpdateLayout = true;
    }
}
