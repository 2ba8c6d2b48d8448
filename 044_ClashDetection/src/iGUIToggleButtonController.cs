/*
 * Styles and drives a two-state toggle button built from a panel and a label. Clicks on the base
 * class's area are forwarded through OnClickAction to the callbacks and actions. A click does not
 * change the state. Callers switch it through SetState, Toggle or CurrentState. Each state change
 * refreshes the style and raises stateChanged. The normal, hover and passive style overrides
 * choose the on or off color set from the current state. SetStyle then applies the chosen texture
 * and colors to the panel and the label.
 */
using UnityEngine;
using System;
using iGUI;

    [ExecuteInEditMode]
    //========================================================================
    public class iGUIToggleButtonController : iGUIStyleController
    {
        [SerializeField] private iGUIPanel panel;
        [SerializeField] private iGUILabel label;
        [SerializeField] public ToggleButtonColors stateOff;
        [SerializeField] public ToggleButtonColors stateOn;
        /// <summary>
        /// Holds the texture and text colors for one toggle state, so on and off can look
        /// different.
        /// </summary>
        [Serializable]
        public class ToggleButtonColors
        {
            public TextureColorStyle textureStyle = new TextureColorStyle();
            public ColorSet textStyle = new ColorSet();
        };

        public iGUIAction[] onClick;
        [System.NonSerialized, HideInInspector]
        public iGUIEventCallback clickCallback;
        [SerializeField]
        private bool _state;

        public event Action<iGUIToggleButtonController> clickCallback2;
        public event Action<bool> stateChanged;

        public bool On {
            get {
                return _state;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            if (panel == null)
            {
                // If no panel is assigned, the first iGUIPanel among the children is used.
                // SetStyle later writes to the panel without a null check.
                panel = GetComponentInChildren<iGUIPanel>();
                if (panel == null)
                {
                    Debug.LogError("no panel");
                }
            }

            RefreshAppearence();
            if (area != null)
            {
                // This subscription in Awake is the only path by which clicks reach OnClickAction.
                area.clickCallback += OnClickAction;
            }
        }

        /// <summary>
        /// Any value other than 1 switches the button off. Example: CurrentState = 2 calls
        /// SetState(false).
        /// </summary>
        public int CurrentState {
            get {
                return On ? 1 : 0;
            }
            set {
                SetState(value == 1);
            }
        }

        public void Toggle()
        {
            SetState(!_state);
        }

        public void SetState(bool on)
        {
            // Setting the same state does nothing, so stateChanged fires only on a real change.
            // The style is refreshed before listeners run.
            if (_state != on)
            {
                _state = on;
                RefreshStyle();

                var changedH = stateChanged;
                if (changedH != null){
                    changedH(_state);
                }
            }
        }

        /// <summary>
        /// Forwarding only: the state is left unchanged. The order is clickCallback, then
        /// clickCallback2, then the onClick actions.
        /// </summary>
        private void OnClickAction(iGUIElement caller)
        {
            if (clickCallback != null)
            {
                clickCallback(caller);
            }

            if(clickCallback2 != null)
                clickCallback2(this);

            for (int i = 0; i < this.onClick.Length; i++)
            {
                var onClick = this.onClick[i];
                // check if object not destroyed
                if(onClick != null){
                    onClick.act(caller);
                }
            }
        }

        /// <summary>
        /// Each scheme gives the on and off sets identical colors. Only OnWhite uses a separate
        /// default text color.
        /// </summary>
        protected override void SetColorScheme(ColorSchemeEnum scheme)
        {
            switch (scheme)
            {
                case ColorSchemeEnum.OnGray:
                    stateOff.textureStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                    stateOn.textureStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                    stateOff.textStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                    stateOn.textStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                    break;
                case ColorSchemeEnum.OnWhite:
                    stateOff.textureStyle.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
                    stateOn.textureStyle.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
                    stateOff.textStyle.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
                    stateOn.textStyle.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
                    break;
                case ColorSchemeEnum.OnBlack:
                    stateOff.textureStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                    stateOn.textureStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                    stateOff.textStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                    stateOn.textStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
                    break;
                case ColorSchemeEnum.None:
                    // None returns before RefreshStyle, so the current colors stay as they are.
                    return;
            }
            RefreshStyle();
        }

        protected override void SetFontSheme(FontSchemeEnum scheme)
        {
            if (fontScheme == FontSchemeEnum.None) return;
            switch (scheme)
            {
                case FontSchemeEnum.FontLight14:
                    SetFont(label, FontsDef.RobotoLight, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontBold14:
                    SetFont(label, FontsDef.RobotoBold, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontMedium14:
                    SetFont(label, FontsDef.RobotoMedium, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontRegular14:
                    SetFont(label, FontsDef.RobotoRegular, FontsDef.FontSize14);
                    break;
            }
        }

        protected override void SetNormalStyle()
        {
            base.SetNormalStyle();

            // The same pattern repeats in each style override. The base style is applied first,
            // then the colors for the current state are applied over it.
            var stateStyles = On ? stateOn : stateOff;
            SetStyle(stateStyles.textureStyle.normalTexture, stateStyles.textureStyle.normalColor, stateStyles.textStyle.normalColor);
        }

        protected override void SetHoverStyle()
        {
            base.SetHoverStyle();

            var stateStyles = On ? stateOn : stateOff;
            SetStyle(stateStyles.textureStyle.hoverTexture, stateStyles.textureStyle.hoverColor, stateStyles.textStyle.hoverColor);
        }

        protected override void SetPassiveStyle()
        {
            base.SetPassiveStyle();

            var stateStyles = On ? stateOn : stateOff;
            SetStyle(stateStyles.textureStyle.passiveTexture, stateStyles.textureStyle.passiveColor, stateStyles.textStyle.passiveColor);
        }
        private void SetStyle(Texture2D texture, Color texColor, Color labelColor)
        {
            panel.backgroundColor = texColor;
            // A null texture keeps the panel's previous background, but the color is always
            // replaced.
            if (texture != null)
            {
                panel.style.normal.background = texture;
            }
            if (label != null)
            {
                label.labelColor = labelColor;
            }
        }
    }
