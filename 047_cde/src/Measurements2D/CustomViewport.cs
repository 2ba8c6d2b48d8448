/*
 * Holds a named page viewport with its UV rectangle and scale settings, converting to and from the
 * SUserViewPort record and taking scale values from calibration data.
 */
using aux;
using UnityEngine;
using vim;

namespace Measurements2D
{
    public class CustomViewport
    {
        public string Name;
        public bool IsWholePage;

        private Rect _uv;
        /// <summary>
        /// When IsWholePage is set, the getter returns the full 0..1 rectangle but keeps the stored
        /// _uv, so clearing the flag restores it.
        /// </summary>
        public Rect UV
        {
            get
            {
                if (IsWholePage)
                {
                    return new Rect(0f, 0f, 1f, 1f);
                }

                return _uv;
            }

            set
            {
                _uv = value;
            }
        }

        public bool IsUsingPresetScale;
        public ePresetScale PresetScale;
        public CustomScale CustomScale;

        public CustomViewport()
        {
        }

        /// <summary>
        /// Each EnumUtil.FromInt call gets a default: OneTo10 for the preset scale and Millimeters
        /// for both custom-scale units.
        /// </summary>
        public CustomViewport(SUserViewPort vp)
        {
            Name = vp.name;
            IsWholePage = vp.isWholePage;
            UV = new Rect(vp.uvPos.x, vp.uvPos.y, vp.uvSize.x, vp.uvSize.y);
            IsUsingPresetScale = vp.isUsingPresetScale;
            PresetScale = EnumUtil.FromInt<ePresetScale>(vp.presetScale, ePresetScale.OneTo10);
            CustomScale = new CustomScale
                {
                    PageValue = vp.customScalePageValue,
                    PageUnits = EnumUtil.FromInt<ePageUnits>(vp.customScalePageUnits, ePageUnits.Millimeters),
                    SceneValue = vp.customScaleSceneValue,
                    SceneUnits = EnumUtil.FromInt<eSceneUnits>(vp.customScaleSceneUnits, eSceneUnits.Millimeters)
                };
        }

        public SUserViewPort Convert2VimUserViewport()
        {
            // UV goes through the getter, so a whole-page viewport is written as position 0,0 and
            // size 1,1 rather than its stored rectangle.
            SUserViewPort vp = new SUserViewPort
            {
                name = Name,
                isWholePage = IsWholePage,
                uvPos = new vim.Vector2 { x = UV.min.x, y = UV.min.y },
                uvSize = new vim.Vector2 { x = UV.width, y = UV.height },
                isUsingPresetScale = IsUsingPresetScale,
                presetScale = (int)PresetScale,
                customScalePageValue = CustomScale.PageValue,
                customScalePageUnits = (int)CustomScale.PageUnits,
                customScaleSceneValue = CustomScale.SceneValue,
                customScaleSceneUnits = (int)CustomScale.SceneUnits,
            };

            return vp;
        }

        /// <summary>
        /// Copies only the scale choice and values; name and UV are unchanged.
        /// </summary>
        public void ApplyCalibrationData(CalibrationData data)
        {
            IsUsingPresetScale = data.UsePreset;
            PresetScale = data.PresetScale;
            CustomScale = data.CustomScale;
        }
    }
}
