/*
 * Builds the graphics preferences page by binding controls to the current settings, and uses
 * Redraw to keep the controls whose editability depends on the project in step. Awake subscribes
 * Redraw to project, language and quality changes and to the double-sided and shadow
 * notifications. It also binds the simple controls and creates the quality preset dropdown. Redraw
 * switches the double-sided materials and real-time shadows checkboxes between a live binding and
 * a read-only view of the effective value, shows or hides two warnings, and refreshes the
 * downscale checkbox and the preset title. The downscale and texture checkboxes have no bindings;
 * their click handlers write the settings themselves.
 */
using System;
using aux;
using JetBrains.Annotations;
using settings;
using UI;
using UnityEngine;
using QualityLevel = settings.QualityLevel;

namespace ui7.preferences
{
    public class GraphicsPreferencesScreen7 : PreferencesScreen7Base
    {
        [SerializeField]
        private DropdownList7 dropdownList;

        [SerializeField]
        private ContextMenuDropdownListElement7 dropdownListElementPrefab;

        [SerializeField]
        private DropdownToggle7 graphicsPresetButton;

        [SerializeField]
        private Checkbox7 toneMapping;

        [SerializeField]
        private Checkbox7 realTimeShadows;

        [SerializeField]
        private Alert7 realTimeShadowsWarning;

        [SerializeField]
        private Checkbox7 ssao;

        [SerializeField]
        private Checkbox7 downscaleRenderingRes;

        [SerializeField]
        private Checkbox7 showTextures;

        [SerializeField]
        private Checkbox7 doubleSidedMaterials;

        [SerializeField]
        private Alert7 doubleSidedMaterialsWarning;

        [SerializeField]
        private Slider7 memoryAllocatedSlider;

        private Dropdown7<QualityLevel, DropdownList7ItemPresenterWithPreferredWidth<QualityLevel>> _qualityLevelDropdown;

        /// <summary>
        /// Bindings for the two project-dependent checkboxes. Each is null while its option is
        /// locked, which lets Redraw tell whether a live binding exists.
        /// </summary>
        private IDisposable doubleSidedMaterialsBindingDisposable;
        private IDisposable realTimeShadowsBindingDisposable;

        public override bool NeedPreview => true;

        /// <summary>
        /// Redraw follows the reset so the locked checkboxes and the warnings reflect the restored
        /// values.
        /// </summary>
        public override void ResetToDefaults()
        {
            SettingsService.Instance.ResetGraphics();
            Redraw();
        }

        protected override void OnShow()
        {
            // Runs on every showing because the project flags that decide editability and warnings
            // may have changed while the page was hidden.
            Redraw();
        }

        protected override void Awake()
        {
            base.Awake();

            var currentSettings = SettingsService.Instance.CurrentSettings;
            // Redraw runs on any project change because the warning texts read project-level
            // flags.
            LoadedProject.OnProjectWasChanged += (_, _) => Redraw();
            currentSettings.CurrentLanguage.OnChanged += _ => Redraw();
            // A resolution change updates only the downscale checkbox, not the whole page.
            currentSettings.RenderResolution.OnChanged += _ 
                => downscaleRenderingRes.SetIsChecked(GetDownscaleCheckboxState(), true);
            currentSettings.OnDobleSidedMaterialsOptionWasChanged += Redraw;
            currentSettings.RealtimeShadowsModifiabilityWasChanged += _ => Redraw();
            currentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += _ => Redraw();
            
            // The textures checkbox follows EnableTexturesIn3D but is not bound; its clicks go
            // through OnShowTexturesClicked.
            currentSettings.EnableTexturesIn3D.SetHandlerAndCall(val => showTextures.SetIsChecked(val, true));

            var qualityLevelProperty = currentSettings.GetOverallQualityProperty();
            var qualityLevelOptions = EnumUtil.GetValues<QualityLevel>();

            _qualityLevelDropdown = new Dropdown7<QualityLevel, DropdownList7ItemPresenterWithPreferredWidth<QualityLevel>>(
                graphicsPresetButton, dropdownList);

            // Offers every QualityLevel value, captioned by GetGraphicsPresetName.
            _qualityLevelDropdown.Bind(qualityLevelProperty, qualityLevelOptions,
                GetGraphicsPresetName, dropdownListElementPrefab);

            toneMapping.Bind(currentSettings.IsToneMappingActivetedInSettingsScreen);
            ssao.Bind(currentSettings.GetSsaoEnabledProperty(), currentSettings.SSAOChangable);
            // The memory slider reads and writes its setting as a float.
            memoryAllocatedSlider.Bind(currentSettings.AllowedMemoryConsumption, Slider7.eValueType.Float);

            downscaleRenderingRes.CheckedChanged += OnDownscaleRenderingCheckboxClicked;
            showTextures.CheckedChanged += OnShowTexturesClicked;
            // Registered last because Redraw uses _qualityLevelDropdown and the checkboxes set up
            // above, so all of them must exist before this first Redraw.
            qualityLevelProperty.SetHandlerAndCall(_ => Redraw());
        }

        private void Redraw()
        {
            var currentSettings = SettingsService.Instance.CurrentSettings;

            doubleSidedMaterials.SetInteractable(currentSettings.AreDoubleSidedMaterialsChangeable);
            // While locked, the binding is disposed so the checkbox stops driving the user
            // property, and it shows the effective total value instead. While editable, ??= binds
            // only once, so repeated Redraws do not stack bindings.
            if (!currentSettings.AreDoubleSidedMaterialsChangeable)
            {
                doubleSidedMaterialsBindingDisposable?.Dispose();
                doubleSidedMaterialsBindingDisposable = null;
                doubleSidedMaterials.SetIsChecked(currentSettings.AreTotalDoubleSidedMaterialsEnabled, true);
            }
            else
            {
                doubleSidedMaterialsBindingDisposable ??= doubleSidedMaterials.Bind(
                    currentSettings.GetAreDoubleSidedMaterialsEnabledProperty());
            }

            var doubleSidedMaterialsWarningText = GetDoubleSidedMaterialsWarning();
            // An empty warning text hides the alert; the caption and style are set either way.
            doubleSidedMaterialsWarning.gameObject.SetActive(!string.IsNullOrEmpty(doubleSidedMaterialsWarningText));
            doubleSidedMaterialsWarning.SetCaption(doubleSidedMaterialsWarningText);
            doubleSidedMaterialsWarning.SetStyle(AlertStyle.Warning);

            var realtimeShadowsWarningText = GetRealtimeShadowsWarning();
            realTimeShadowsWarning.gameObject.SetActive(!string.IsNullOrEmpty(realtimeShadowsWarningText));
            realTimeShadowsWarning.SetCaption(realtimeShadowsWarningText);
            realTimeShadowsWarning.SetStyle(AlertStyle.Warning);
            
            realTimeShadows.SetInteractable(currentSettings.AreRealtimeShadowsChangeable);
            // Same pattern as double-sided materials: while locked the checkbox shows
            // AreTotalRealtimeShadowsEnabled, and while editable it binds once to the user-set
            // property.
            if (!currentSettings.AreRealtimeShadowsChangeable)
            {
                realTimeShadowsBindingDisposable?.Dispose();
                realTimeShadowsBindingDisposable = null;
                realTimeShadows.SetIsChecked(currentSettings.AreTotalRealtimeShadowsEnabled, true);
            }
            else
            {
                realTimeShadowsBindingDisposable ??= realTimeShadows.Bind(
                    currentSettings.GetAreRealtimeShadowsSetByUserEnabledProperty());
            }
            
            downscaleRenderingRes.SetIsChecked(GetDownscaleCheckboxState(), true);
            _qualityLevelDropdown.UpdateToggleButtonTitle();
        }

        private static void OnShowTexturesClicked(bool state)
        {
            // Flips the stored value instead of reading state, so each click event toggles the
            // setting exactly once.
            SettingsService.Instance.CurrentSettings.EnableTexturesIn3D.Value = !SettingsService.Instance.CurrentSettings.EnableTexturesIn3D.Value;

            // When a scene is loaded, the user is offered a reload of all links. With no scene
            // loaded, the change simply stands.
            if (SceneLoader.IsLoaded)
            {
                var message = "Settings.ApplyChangesAndReloadProject".LocalizeString();
                var okButton = "Common.Reload".LocalizeString();
                var cancelButton = "Cancel".LocalizeString();
                MessageBoxPopup.Instance.ShowConfirmation(message, okButton, cancelButton, HandleReloadLinksAnswer);
            }
        }

        private static void HandleReloadLinksAnswer(bool reload)
        {
            // Only a confirmed answer reloads; cancelling keeps the new texture setting without a
            // reload.
            if (reload)
            {
                ProjectOpener.Instance.UnloadAllLinksAndLoadBack();
            }
        }

        private static void OnDownscaleRenderingCheckboxClicked(bool state)
        {
            var currentSettings = Singleton<SettingsService>.Instance.CurrentSettings;
            var value = currentSettings.RenderResolution.Value;
            // When the value is None or Native (checkbox off), a fixed resolution for the current
            // quality is chosen. If that lookup also gives Native, DownScale2x is forced so the
            // checkbox really becomes checked. Any other value returns to Native.
            if (value is RenderResolutionEnum.None or RenderResolutionEnum.Native)
            {
                var renderResolution = ApplicationOptionsBase.FindOffRenderResolution(
                    Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality);
                if (renderResolution is RenderResolutionEnum.Native)
                {
                    renderResolution = RenderResolutionEnum.DownScale2x;
                }

                Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution.Value = renderResolution;
            }
            else
            {
                Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution.Value = RenderResolutionEnum.Native;
            }
        }

        /// <summary>
        /// The checkbox counts as checked for every resolution except Native, and that includes None.
        /// </summary>
        [Pure]
        private static bool GetDownscaleCheckboxState()
            => SettingsService.Instance.CurrentSettings.RenderResolution != RenderResolutionEnum.Native;

        private static string GetRealtimeShadowsWarning()
        {
            var text = string.Empty;

            // The project-wide shadow switch takes precedence. The light-map message appears only
            // when shadows are not forced off and a scene root exists that uses light-map baking.
            if (ApplicationOptionsBase.AreRealtimeShadowsForsiblyDisabedForProject)
            {
                text = "Shadows are currently disabled for this project (see Visual Effects on PC)".LocalizeString();
            }
            else if (Scene.vimRoot &&
                   Scene.vimRoot.LightingType == vim.EnvironmentDef.LightingType.LightMapBaking)
            {
                text = "Shadows are currently disabled because of the light maps".LocalizeString();
            }

            return text;
        }

        private static string GetDoubleSidedMaterialsWarning()
        {
            string text = string.Empty;
            // A project-forced setting wins over section-cut clipping. With neither, the empty
            // string makes Redraw hide the alert.
            if (ApplicationOptionsBase.AreDobleSidedMaterialsForciblyEnabledForProject)
            {
                text = "Full.Preferences.Graphics.DoubleSidedMaterialsEnabledInEditMenu".LocalizeString();
            }
            else if (SettingsService.Instance.CurrentSettings.IsClippingActivated)
            {
                text = "Full.Preferences.Graphics.DoubleSidedMaterialsEnabledSectionCut".LocalizeString();
            }

            return text;
        }

        private static string GetGraphicsPresetName(QualityLevel qualityLevel)
        {
            // Any value outside the six presets yields the invalid-variant message.
            return qualityLevel switch
            {
                QualityLevel.Fastest => "Fastest".LocalizeString(),
                QualityLevel.Fast => "Fast".LocalizeString(),
                QualityLevel.Simple => "Simple".LocalizeString(),
                QualityLevel.Good => "Good".LocalizeString(),
                QualityLevel.Beautiful => "Beautiful".LocalizeString(),
                QualityLevel.Fantastic => "Fantastic".LocalizeString(),
                _ => qualityLevel.GetInvalidEnumVariantErrorMessage()
            };
        }
    }
}
