/*
 * Binds a camera settings panel to the issue view settings of a clash test. Init connects three
 * evented properties to the UI controls: the camera angle mode, whether the camera focuses on the
 * level, and whether editing is allowed. Each handler runs as soon as it is registered, so the
 * controls match the initial values. SetClashTest then loads stored settings into these properties
 * and fields, and FillSettings writes the current state back into a settings struct passed by
 * reference. Init must run first, because it installs the handlers that keep the controls in step.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using aux;

using ClashesServiceProps = Evvirel.Clashes;
using project.settings;
using AppProfiler;
using System.Collections.Generic;
using ClashDetection.TestPanel;

namespace ClashDetection.ClashIssueViewSettings
{
    [Serializable]
    public class CameraSettingsContainer
    {
        [SerializeField]
        private GameObject radioGroupContainer;
        [SerializeField]
        private RadioGroup radioGroup;
        [SerializeField]
        private DropdownButton cameraAngleDropdownButton;
        [SerializeField]
        private Text cameraAngleCaption;
        [SerializeField]
        private GameObject inputFieldsContainer;
        [SerializeField]
        private InputField aroundHorizontalAngle;
        [SerializeField]
        private InputField aroundVerticalAngle;
        [SerializeField]
        private Slider DefaultZoomFactorSlider;

        [SerializeField]
        private DropdownElement anglePresetContextMenuItem;
        /// <summary>
        /// These presets appear under the Presets header of the camera angle dropdown, each with
        /// its own icon.
        /// </summary>
        [SerializeField]
        private CameraAnglePreset[] anglePresets;

        private EventedProperty<ClashHelperShared.CameraAngle> cameraAngle = new();
        private EventedProperty<bool> focusOnLevel = new(false);

        private EventedProperty<bool> canEdit = new();

        /// <summary>
        /// While the passed property is true, the focus radio group is hidden. This container only
        /// reads that property and never sets it.
        /// </summary>
        public void Init(IGetEventedProperty<bool> fitToClashProp)
        {
            fitToClashProp.SetHandlerAndCall(v =>
            {
                radioGroupContainer.SetActive(!v);
            });

            // Radio index 1 means focus on level and index 0 means the other choice. The silent
            // select updates the buttons without raising OnSelectionChanged, so this handler and
            // the one below do not trigger each other in a loop.
            focusOnLevel.SetHandlerAndCall(v =>
            {
                radioGroup.SelectSilently(v ? 1 : 0);
            });

            radioGroup.OnSelectionChanged += (index) =>
            {
                focusOnLevel.Value = index == 1;
            };

            // The dropdown options are rebuilt every time the button is about to open.
            cameraAngleDropdownButton.BeforeOpening += BuildCameraAngleDropdownOptions;
            cameraAngle.SetHandlerAndCall(v =>
            {
                RefreshCameraAngleCaption();
                RefreshInteractableAnglesInputField();

                var fAndSAngles = ClashHelperShared.CameraAngleToHorAndVerAngles(v);
                var (f, s) = fAndSAngles;

                // Automatic and Manual keep whatever angles are already in the fields. Any preset
                // overwrites both fields with its own horizontal and vertical angles from
                // CameraAngleToHorAndVerAngles.
                switch (v)
                {
                    case ClashHelperShared.CameraAngle.Automatic:
                    case ClashHelperShared.CameraAngle.Manual:
                        break;
                    default:
                        aroundHorizontalAngle.text = f.ToString();
                        aroundVerticalAngle.text = s.ToString();
                        break;
                }

                // The angle fields are hidden only in Automatic mode. For presets they stay
                // visible but are not editable; see RefreshInteractableAnglesInputField.
                inputFieldsContainer.SetActive(v != ClashHelperShared.CameraAngle.Automatic);
            });

            canEdit.SetHandlerAndCall(v =>
            {
                radioGroup.SetIsEditMode(v);
                cameraAngleDropdownButton.interactable = v;
                RefreshInteractableAnglesInputField();
                DefaultZoomFactorSlider.interactable = v;
            });

            // Here only the horizontal field gets the end-of-edit clamp, to the range -90 to 90.
            LimitInputFieldByValues(aroundHorizontalAngle, -90, 90);
        }

        public void SetCanEdit(bool canEdit)
        {
            this.canEdit.Value = canEdit;
        }

        public void SetClashTest(ClashTestDataWrapper clashTest, ClashesServiceProps.SClashesTestIssueViewSettings viewSettings)
        {
            focusOnLevel.Value = viewSettings.FocusCameraOnLevel;
            // The stored angles are written before cameraAngle is assigned. If that assignment
            // runs the preset handler, the preset's own angles are written last.
            aroundHorizontalAngle.text = viewSettings.CameraHorizontalAngle.ToString();
            aroundVerticalAngle.text = viewSettings.CameraVerticalAngle.ToString();
            cameraAngle.Value = ClashHelperShared.CameraAngleAsEnum(viewSettings);
            DefaultZoomFactorSlider.value = viewSettings.DefaultZoomFactor;
            // The caption is refreshed directly rather than relying only on the cameraAngle
            // handler.
            RefreshCameraAngleCaption();
        }

        public void FillSettings(ref ClashesServiceProps.SClashesTestIssueViewSettings viewSettings)
        {
            viewSettings.FocusCameraOnLevel = focusOnLevel.Value;
            // The enum is stored as its integer value.
            viewSettings.CameraAngle = (int)cameraAngle.Value;
            // Text that cannot be parsed is saved as 0; see GetValue.
            viewSettings.CameraHorizontalAngle = GetValue(aroundHorizontalAngle);
            viewSettings.CameraVerticalAngle = GetValue(aroundVerticalAngle);
            viewSettings.DefaultZoomFactor = DefaultZoomFactorSlider.value;
        }

        [Serializable]
        private struct CameraAnglePreset
        {
            public Sprite Icon;
            public ClashHelperShared.CameraAngle Angle;
        }

        private void BuildCameraAngleDropdownOptions()
        {
            List<DropdownOptions> items = new List<DropdownOptions>();
            items.Add(new DropdownOptions(UserText.ClashDetection_CameraAngle_Automatic, action: () => cameraAngle.Value = ClashHelperShared.CameraAngle.Automatic));
            items.Add(new DropdownOptions(UserText.ClashDetection_CameraAngle_Manual, action: () => cameraAngle.Value = ClashHelperShared.CameraAngle.Manual));
            items.Add(DropdownOptions.Header(
                UserText.Presets,
                cameraAngleDropdownButton.LinkedDropdown
            ));

            foreach (var preset in anglePresets)
            {
                var caption = ClashHelperShared.GetLocalizedCaption(preset.Angle);
                var angle = preset.Angle;
                items.Add(new DropdownOptions(caption, preset.Icon, anglePresetContextMenuItem, () => cameraAngle.Value = angle, 1));
            }

            cameraAngleDropdownButton.LinkedDropdown.SetOptions(items);
        }

        /// <summary>
        /// Uses float.TryParse with the current culture. Empty or invalid text such as "abc" yields
        /// 0 instead of an error.
        /// </summary>
        private float GetValue(InputField field)
        {
            if (float.TryParse(field.text, out var res))
            {
                return res;
            }
            return 0;
        }

        private void RefreshInteractableAnglesInputField()
        {
            // Angles can be typed only when editing is permitted and the mode is Manual. Presets
            // and Automatic keep the fields read-only.
            var interactable = canEdit.Value && cameraAngle.Value == ClashHelperShared.CameraAngle.Manual;
            aroundHorizontalAngle.interactable = interactable;
            aroundVerticalAngle.interactable = interactable;
        }

        private void RefreshCameraAngleCaption()
        {
            var captionKey = ClashHelperShared.GetLocalizedCaption(cameraAngle.Value);
            cameraAngleCaption.text = captionKey;
        }

        private void LimitInputFieldByValues(InputField field, float min, float max)
        {
            // Runs when editing ends. With the range -90 to 90, "120" becomes "90" and "-200"
            // becomes "-90", while in-range text is left as typed. Invalid text reads as 0, which
            // is in range, so that text also stays unchanged.
            field.onEndEdit.AddListener(inputValue =>
            {
                var inpVal = GetValue(field);
                var limitedVal = Mathf.Clamp(inpVal, min, max);
                if (limitedVal != inpVal)
                {
                    field.text = limitedVal.ToString();
                }
            });
        }
    }
}
