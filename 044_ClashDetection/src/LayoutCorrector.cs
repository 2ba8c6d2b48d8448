// Written from its callers (ui5.LayoutCorrectorAnimation, ChatMessageController6): the ui5 (Unity UI) side of the
// on-screen keyboard correction that iOSLayoutCorrector does for iGUI. KeyboardHeight follows the touch screen
// keyboard's height; LayoutCorrector moves its target element up by that height while the keyboard is shown and
// hands the move to LayoutCorrectorAnimation (ApplyCorrection / RestorePosition).
using System;
using aux;
using UnityEngine;

public sealed class KeyboardHeight : MonoBehaviour
{
    public static KeyboardHeight Instance => Singleton<KeyboardHeight>.Instance;

    public event Action<int> OnChanged;

    /// <summary>Height of the iOS on-screen keyboard in pixels, 0 while it is hidden.</summary>
    public int iOSKeyboardHeight { get; private set; }

    private void Update()
    {
        int height = TouchScreenKeyboard.visible ? (int)TouchScreenKeyboard.area.height : 0;
        if (height == iOSKeyboardHeight)
            return;
        iOSKeyboardHeight = height;
        OnChanged?.Invoke(height);
    }
}

public sealed class LayoutCorrector : MonoBehaviour
{
    public static LayoutCorrector Instance => Singleton<LayoutCorrector>.Instance;

    public event Action<bool> OnIsLayoutCorrectedWasChanged;

    [SerializeField] private RectTransform targetElement;

    public RectTransform TargetElement => targetElement;
    public Vector2 InitialAnchoredPositionOfTargetElement { get; private set; }
    public float DpiScale { get; set; } = 1f;
    public bool IsLayoutCorrected { get; private set; }

    /// <summary>The target's position lifted by the keyboard height (screen pixels turned into ui units).</summary>
    public Vector2 AnchoredPosition => InitialAnchoredPositionOfTargetElement + new Vector2(0, KeyboardHeight.Instance.iOSKeyboardHeight / DpiScale);

    public static void CallInDebugModeToPreventLinkerOptimization()
    {
    }

    private void Start()
    {
        if (targetElement != null)
            InitialAnchoredPositionOfTargetElement = targetElement.anchoredPosition;
        KeyboardHeight.Instance.OnChanged += KeyboardHeight_OnChanged;
    }

    private void KeyboardHeight_OnChanged(int height)
    {
        bool corrected = height > 0;
        if (corrected)
            SendMessage("ApplyCorrection", true, SendMessageOptions.DontRequireReceiver);
        else
            SendMessage("RestorePosition", null, SendMessageOptions.DontRequireReceiver);
        if (IsLayoutCorrected == corrected)
            return;
        IsLayoutCorrected = corrected;
        OnIsLayoutCorrectedWasChanged?.Invoke(corrected);
    }
}
