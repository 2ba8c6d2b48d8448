/*
 * Defines the popups and rule objects used to set up grouping of clash results. Three popups
 * (property, proximity, A/B selection) each store a callback on Open and fill their view. On OK or
 * Cancel they call that callback with a Result struct and then hide; a later Open replaces the
 * callback. The rule classes hold the user's choice and can be rebuilt from the API's grouping
 * items. They turn back into API GroupingItem objects, display captions and name-format entries,
 * with proximity lengths kept in feet and eSelectionABValue passed to and from the API as a plain
 * int.
 */
using aux;
using settings;
using System;
using System.Collections.Generic;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using ralveto.db;
using static PropertyConditionDataSource;
using AppProfiler;
using UnityEngine.Video;
using ralveto;

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Popup for picking a category/property pair plus an A/B side. The OK button is enabled only
    /// while the picker holds a property.
    /// </summary>
    public class PopupProperty : PopupBase
    {
        public static PopupProperty Instance => Singleton<PopupProperty>.Instance;

        protected override PopupBaseView baseView => view;

        [SerializeField]
        private PopupPropertyView view;

        /// <summary>
        /// Set by each Open and called once per close. It is null until the first Open, which the
        /// null-conditional calls allow.
        /// </summary>
        private Action<Result> callback;

        protected override void Awake()
        {
            base.Awake();

            GroupingPopupHelper.FillRadioGroupAsABSelectionGroup(view.ABRadioGroup);

            // The picker gets its source from the Panels3D singleton once here, so later Opens
            // only change its selection, not its source.
            var source = LSingleton<Panels3D>.Instance.dataSource;

            view.CategoryAndPropPicker.Init(source);
            // SetAttrib sets the OK button state itself, so programmatic selection does not depend
            // on this handler.
            view.CategoryAndPropPicker.OnUserChangedSelection += OnPropertyPickerValueChangedHandler;
        }

        public void Open(Action<Result> callback)
        {
            this.callback = callback;

            // A new rule starts on the first radio option with no property chosen, so OK stays
            // disabled until the user picks one.
            view.ABRadioGroup.Select(0);
            SetAttrib(null);

            SetIsActive(true);
        }

        public void Open(PropertyGroupingRule group, Action<Result> callback)
        {
            this.callback = callback;

            // The radio index is the enum's int value, so the option order set up in Awake has to
            // line up with eSelectionABValue. OnCloseWithOkHandler casts the index back the same
            // way.
            view.ABRadioGroup.Select((int) group.SelectionABValue);
            SetAttrib(group.Attrib);

            SetIsActive(true);
        }

        /// <summary>
        /// Null clears both picker selections and disables OK. Otherwise the category is rebuilt
        /// from the attribute's category name and display name, the property wraps the attribute
        /// itself, and OK is enabled.
        /// </summary>
        void SetAttrib(AttribBase attr)
        {
            if (attr == null)
            {
                view.CategoryAndPropPicker.SetData(null, null);

                view.ButtonOk.interactable = false;
                return;
            }

            var category = new CategoryData(
                new ralveto.Project.Props5.Search.PropertyCondition.NameType(attr.category_name, attr.category_display_name));

            var property = new PropertyData(attr);

            view.CategoryAndPropPicker.SetData(category, property);

            view.ButtonOk.interactable = true;
        }

        void OnPropertyPickerValueChangedHandler()
        {
            view.ButtonOk.interactable = view.CategoryAndPropPicker.currentProperty != null;
        }

        protected override void OnCloseWithCancelHandler()
        {
            // Cancel reports only IsCanceled; Attrib and SelectionValue keep their default values.
            var result = new Result { IsCanceled = true };
            callback?.Invoke(result);
            SetIsActive(false);
        }

        protected override void OnCloseWithOkHandler()
        {
            // Attrib falls back to null if the picker holds no property, a state in which the OK
            // button is disabled.
            var result = new Result
            {
                IsCanceled = false,
                SelectionValue = (eSelectionABValue)view.ABRadioGroup.Value,
                Attrib = view.CategoryAndPropPicker.currentProperty?.Attribute
            };

            callback?.Invoke(result);
            SetIsActive(false);
        }

        public struct Result
        {
            public bool IsCanceled;
            public AttribBase Attrib;
            public eSelectionABValue SelectionValue;
        }
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Inspector-assigned parts read by PopupProperty: the category/property picker and the A/B
    /// radio group.
    /// </summary>
    public class PopupPropertyView : PopupBaseView
    {
        public CategoryAndPropertyPickers CategoryAndPropPicker;
        public GroupingPopupComponents.SelectionAB.SelectionABRadioGroupController ABRadioGroup;
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Groups by one property's value, read from element or geometry A or B. Attrib must be set
    /// before any naming or conversion method runs, because they all dereference it.
    /// </summary>
    public class PropertyGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        public bool HasBrick => true;
        public eSelectionABValue SelectionABValue { get; private set; }
        public AttribBase Attrib { get; private set; }

        public PropertyGroupingRule(AttribBase attrib, eSelectionABValue value)
        {
            this.Attrib = attrib;
            this.SelectionABValue = value;
        }

        /// <summary>
        /// Rebuilds the rule from an API item. The condition yields the attribute, and the int
        /// Select field is cast back to eSelectionABValue, mirroring ConvertToAPIGroupingItem.
        /// </summary>
        public PropertyGroupingRule(global::Evvirel.Clashes.ClashesAPI.GroupingByProperty rule) : this(rule.Property.Condition.GetAttrib(), (eSelectionABValue)rule.Property.Select)
        {

        }

        public void SetAttrib(AttribBase att)
        {
            this.Attrib = att;
        }

        public void SetSelectionABValue(eSelectionABValue value)
        {
            this.SelectionABValue = value;
        }

        /// <summary>
        /// Example: category display name "Doors", property "Width" and GeometryB give "Doors →
        /// Width B". GetBrickName below gives "Doors Width B" for the same rule.
        /// </summary>
        public string GetGroupingName()
        {
            var cat = Attrib.category_display_name;
            var prop = Attrib.display_name;

            return cat + " → " + prop + $" {GetSelectionSuffix(SelectionABValue)}";
        }

        public string GetBrickName()
        {
            var cat = Attrib.category_display_name;
            var prop = Attrib.display_name;

            return cat + " " + prop + $" {GetSelectionSuffix(SelectionABValue)}";
        }

        /// <summary>
        /// The API item carries the selection as its int value and the property condition built by
        /// GetCondition.
        /// </summary>
        public GroupingItem ConvertToAPIGroupingItem()
        {
            var condition = GetCondition();

            var item = new SGroupingByProperty()
            {
                Select = (int)SelectionABValue,
                Condition = condition
            };

            return new GroupingByProperty(item);
        }

        /// <summary>
        /// Builds a condition that names the category and property with the attribute's value type,
        /// an empty value list and the no_prop test. Flags come from HelperV5's defaults.
        /// </summary>
        PropertyCondition GetCondition()
        {
            var flags = HelperV5.GetDefaultPropertyConditionFlags();

            var category = Attrib.CategoryAsNameType;
            var property = Attrib.PropertyAsNameType;

            var type = new PropertyCondition.DataType(
                Attrib.ValueTypeAsDataTypeEnum,
                new List<ralveto.Project.Props5.Value>());

            var operation = PropertyCondition.TestEnum.no_prop;

            return new PropertyCondition(
                flags,
                category,
                property,
                type,
                operation);
        }

        /// <summary>
        /// Maps each selection to its matching Property* name-format key; a value outside the four
        /// cases keeps PropertyElementA. The condition is rebuilt so the name format names the same
        /// property as the grouping item.
        /// </summary>
        public SClashesNameFormatItem GetAsNameFormat()
        {
            var key = SClashesTestGrouping.NameFormatKeys.PropertyElementA;

            switch (SelectionABValue)
            {
                case eSelectionABValue.ElementA:
                    key = SClashesTestGrouping.NameFormatKeys.PropertyElementA;
                    break;
                case eSelectionABValue.ElementB:
                    key = SClashesTestGrouping.NameFormatKeys.PropertyElementB;
                    break;
                case eSelectionABValue.GeometryA:
                    key = SClashesTestGrouping.NameFormatKeys.PropertyGeometryA;
                    break;
                case eSelectionABValue.GeometryB:
                    key = SClashesTestGrouping.NameFormatKeys.PropertyGeometryB;
                    break;
                default:
                    break;
            }

            return new SClashesNameFormatItem()
            {
                Key = (int) key,
                Condition = GetCondition()
            };
        }

        /// <summary>
        /// Element and geometry choices reduce to the side letter. Any other value yields
        /// "Unhandled" rather than throwing.
        /// </summary>
        public static string GetSelectionSuffix(eSelectionABValue selection)
        {
            switch (selection)
            {
                case eSelectionABValue.ElementA:
                case eSelectionABValue.GeometryA:
                    return "A";
                case eSelectionABValue.ElementB:
                case eSelectionABValue.GeometryB:
                    return "B";
                default:
                    return "Unhandled";
            }
        }

        /// <summary>
        /// Same mapping keyed by name-format keys, so a caption can also be made from a stored name
        /// format.
        /// </summary>
        public static string GetSelectionSuffix(SClashesTestGrouping.NameFormatKeys selection)
        {
            switch (selection)
            {
                case SClashesTestGrouping.NameFormatKeys.PropertyElementA:
                case SClashesTestGrouping.NameFormatKeys.PropertyGeometryA:
                    return "A";
                case SClashesTestGrouping.NameFormatKeys.PropertyElementB:
                case SClashesTestGrouping.NameFormatKeys.PropertyGeometryB:
                    return "B";
                default:
                    return "Unhandled";
            }
        }
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Groups by spatial proximity in one of two modes. Regular mode uses one distance; chained
    /// mode uses a distance plus a maximum chain length. This rule adds no brick to group names.
    /// </summary>
    public class ProximityGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        public bool HasBrick => false;

        public bool IsRegular { get; private set; }
        public float Distance { get; private set; } // Feet
        public float MaxLength { get; private set; } // Feet

        /// <summary>
        /// A rule built here is in chained mode (IsRegular false) with zero distance and length
        /// until the setters run.
        /// </summary>
        public ProximityGroupingRule()
        {
        }

        /// <summary>
        /// The distance held here is twice the API value, and ConvertToAPIGroupingItem halves it
        /// again. Example: an API distance of 25 becomes 50 here and goes back out as 25.
        /// </summary>
        public ProximityGroupingRule(GroupingByProximity rule)
        {
            IsRegular = true;
            Distance = 2 * rule.Proximity.Distance;
        }

        /// <summary>
        /// Chained values pass through unchanged in both directions.
        /// </summary>
        public ProximityGroupingRule(GroupingByChainedProximity rule)
        {
            IsRegular = false;
            Distance = rule.ChainedProximity.Distance;
            MaxLength = rule.ChainedProximity.MaxChainLength;
        }

        public void SetIsRegular(bool value)
        {
            IsRegular = value;
        }

        public void SetDistance(float feets)
        {
            Distance = feets;
        }

        public void SetMaxLength(float feets)
        {
            MaxLength = feets;
        }

        public string GetBrickName()
        {
            return string.Empty;
        }

        public string GetGroupingName()
        {
            // Formats a length with the current unit system and the precision settings from
            // UnitsConverter. Only the chained caption uses it.
            string distanceToString(float distance)
            {
                var unitns = UnitsConverter.GetCurrentUnitsAsFeetMeters();
                return UnitsConverter.FormatLengthToString(distance, unitns, UnitsConverter.CurrentDecimalPrecision, UnitsConverter.CurrentFractionPrecision, true);
            }
            
            // The regular caption fills a localized format with a number and a separate units
            // suffix. The chained caption takes two fully formatted lengths.
            if (IsRegular)
                return string.Format(UserText.GetLocalizedString("ClashDetection.Grouping.Proximity"), GetDistanceCaption(Distance), GetUnitsSuffix());
            else
                return string.Format(UserText.ClashDetection_GroupingPopup_ChainedProximityRuleCaption, distanceToString(Distance), distanceToString(MaxLength));
        }

        string GetDistanceCaption(float feet)
        {
            return ClashDetectionDataHelper.FeetToString(feet);
        }

        string GetUnitsSuffix()
        {
            return (UnitsConverter.IsCurrentUnitsFeets()) ? UnitsConverter.FeetCaption : UnitsConverter.MetersCaption;
        }

        public GroupingItem ConvertToAPIGroupingItem()
        {
            if (IsRegular)
            {
                // Distance * 0.5 undoes the doubling done in the GroupingByProximity constructor.
                return new GroupingByProximity(
                    new SGroupingByProximity
                    {
                        Distance = 1f * Distance * 0.5f,
                    }
                );
            }
            else
            {
                return new GroupingByChainedProximity(
                    new SGroupingByChainedProximity
                    {
                        Distance = Distance,
                        MaxChainLength = MaxLength,
                    }
                );
            }
        }

        /// <summary>
        /// Proximity has no name-format entry, so an empty default item is returned.
        /// </summary>
        public SClashesNameFormatItem GetAsNameFormat()
        {
            return new SClashesNameFormatItem();
        }
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Numeric input for a length in feet. IsFilled reports whether its text is non-blank, and the
    /// proximity popup listens to it to enable OK.
    /// </summary>
    public class ProximityInputField : MonoBehaviour
    {
        [SerializeField]
        private InputField inputField = default;

        [SerializeField]
        private Text unitsCaption = default;

        EventedProperty<bool> isFilled = new EventedProperty<bool>();
        public IGetEventedProperty<bool> IsFilled => isFilled;

        void Awake()
        {
            this.inputField.onValueChanged.AddListener(InputField_ValueChangedHandler);
            // Called once directly so IsFilled matches any text already in the field before the
            // first edit.
            InputField_ValueChangedHandler(this.inputField.text);

            // Typed characters go through the helper's positive-number validator. When editing
            // ends, the field is passed to InputFieldSetZeroOnNullValue.
            this.inputField.onValidateInput += ClashDetectionDataHelper.ValidateInputFieldAsOnlyPositiveNumberField;
            this.inputField.onEndEdit.AddListener((str) =>
            {
                ClashDetectionDataHelper.InputFieldSetZeroOnNullValue(inputField);
            });
        }

        /// <summary>
        /// The text is ClashDetectionDataHelper's string form of the feet value. GetFeet parses it
        /// back with StringToFeet from the same helper.
        /// </summary>
        public void SetValue(float feet)
        {
            inputField.text = ClashDetectionDataHelper.FeetToString(feet);
        }

        public float GetFeet()
        {
            return ClashDetectionDataHelper.StringToFeet(inputField.text);
        }

        /// <summary>
        /// Only the units caption changes; the text in the field is left as it is.
        /// </summary>
        public void SetUnits(bool feet)
        {
            if(feet)
                this.unitsCaption.text = UserText.FeetShort;
            else
                this.unitsCaption.text = UserText.MetersShort;
        }

        void InputField_ValueChangedHandler(string value)
        {
            isFilled.Value = !string.IsNullOrWhiteSpace(value);
        }
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Popup for choosing regular or chained proximity grouping and its lengths. Only one mode's
    /// input fields are shown at a time, and the OK button follows whether those visible fields are
    /// filled.
    /// </summary>
    public class ProximityPopup : PopupBase
    {
        /// <summary>
        /// Default lengths in feet, because the input fields' SetValue takes feet.
        /// </summary>
        private const int REGULAR_DEFAULT_DISTANCE = 50;
        private const int CHAINED_DEFAULT_DISTANCE = 10;
        private const int CHAINED_MAX_CHAIN_LENGTH = 100;

        public static ProximityPopup Instance => Singleton<ProximityPopup>.Instance;

        protected override PopupBaseView baseView => view;

        [SerializeField]
        private ProximityPopupView view = default;

        private Action<Result> callback;

        /// <summary>
        /// Current mode. RefreshIsInteractableOkButton and OnCloseWithOkHandler both read it, so it
        /// must be set before either runs.
        /// </summary>
        bool isRegular = false;

        private ApplicationOptions settings => Singleton<SettingsService>.Instance.CurrentSettings;

        protected override void Awake()
        {
            base.Awake();

            // Any field turning filled or blank rechecks OK, including fields hidden in the
            // current mode. RefreshIsInteractableOkButton only weighs the ones for the active
            // mode.
            view.RegularDistanceInputField.IsFilled.OnChanged += value => RefreshIsInteractableOkButton();
            view.ChainingDistanceInputField.IsFilled.OnChanged += value => RefreshIsInteractableOkButton();
            view.MaxChainLengthInputField.IsFilled.OnChanged += value => RefreshIsInteractableOkButton();

            // Units captions follow the settings, and the direct call sets them for the units
            // already active.
            settings.LinearUnits.OnChanged += OnUnitsChangedHandler;
            OnUnitsChangedHandler(settings.LinearUnits);

            InitDropdown();
            // Every field starts at zero; each Open then writes its own values.
            RefreshInputFields();
        }

        /// <summary>
        /// Both modes get their defaults, so switching mode through the dropdown shows default
        /// values rather than zeros.
        /// </summary>
        public void Open(bool isRegular, Action<Result> callback)
        {
            this.callback = callback;

            SetIsRegularMode(isRegular);
            SetRegularValueAsDefault();
            SetChainedValuesAsDefault();
            SetIsActive(true);
        }

        /// <summary>
        /// The chosen mode gets the given value and the other mode gets defaults, so switching
        /// modes in the popup starts from defaults. OpenAsChaining below does the same the other
        /// way round.
        /// </summary>
        public void OpenAsRegular(float distance, Action<Result> callback)
        {
            this.callback = callback;

            SetIsRegularMode(true);
            view.RegularDistanceInputField.SetValue(distance);
            SetChainedValuesAsDefault();
            SetIsActive(true);
        }

        public void OpenAsChaining(float distance, float maxLength, Action<Result> callback)
        {
            this.callback = callback;

            SetIsRegularMode(false);
            view.ChainingDistanceInputField.SetValue(distance);
            view.MaxChainLengthInputField.SetValue(maxLength);
            SetRegularValueAsDefault();
            SetIsActive(true);
        }

        void SetRegularValueAsDefault()
        {
            view.RegularDistanceInputField.SetValue(REGULAR_DEFAULT_DISTANCE);
        }

        void SetChainedValuesAsDefault()
        {
            view.ChainingDistanceInputField.SetValue(CHAINED_DEFAULT_DISTANCE);
            view.MaxChainLengthInputField.SetValue(CHAINED_MAX_CHAIN_LENGTH);
        }

        /// <summary>
        /// isRegular is set first because RefreshIsInteractableOkButton and GetVideoClip read it.
        /// The dropdown items also call this, so visibility, caption, OK state and preview video
        /// all change together.
        /// </summary>
        void SetIsRegularMode(bool value)
        {
            isRegular = value;

            view.RegularDistanceInputField.gameObject.SetActive(value);
            view.ChainingDistanceInputField.gameObject.SetActive(!value);
            view.MaxChainLengthInputField.gameObject.SetActive(!value);

            view.ProximityTypeDropdownButtonCaption.text = (value) ? UserText.ClashDetection_GroupingPopups_Regular : UserText.ClashDetection_GroupingPopups_Chained;

            RefreshIsInteractableOkButton();

            view.VideoPlayer.Play(GetVideoClip(isRegular), true);
        }

        /// <summary>
        /// Loads the preview clip by name from Resources. Resources.Load returns null if no such
        /// clip exists.
        /// </summary>
        private VideoClip GetVideoClip(bool isRegular)
        {
            string videoName = string.Empty;

            if (isRegular)
            {
                videoName = "Proximity_Regular";
            }
            else
            {
                videoName = "Proximity_Chain";
            }

            VideoClip clip = null;
            if (!string.IsNullOrEmpty(videoName))
            {
                clip = Resources.Load<VideoClip>(videoName);
            }

            return clip;
        }

        protected override void OnCloseWithCancelHandler()
        {
            var result = new Result { IsCanceled = true };
            // The callback runs before the popup hides and its fields are zeroed.
            callback?.Invoke(result);
            CloseAndRefreshInputFields();
        }

        protected override void OnCloseWithOkHandler()
        {
            var result = new Result
            {
                IsCanceled = false,
                IsRegular = isRegular
            };

            // Only the active mode's fields are read, and regular mode always reports MaxLength 0.
            // Example: chained with 10 and 100 gives Distance 10 and MaxLength 100.
            if (isRegular)
            {
                result.Distance = view.RegularDistanceInputField.GetFeet();
                result.MaxLength = 0;
            }
            else
            {
                result.Distance = view.ChainingDistanceInputField.GetFeet();
                result.MaxLength = view.MaxChainLengthInputField.GetFeet();
            }

            callback?.Invoke(result);
            CloseAndRefreshInputFields();
        }

        /// <summary>
        /// Regular mode needs its one field filled; chained mode needs both of its fields filled.
        /// </summary>
        void RefreshIsInteractableOkButton()
        {
            var interactable = true;

            if (isRegular)
                interactable = view.RegularDistanceInputField.IsFilled.Value;
            else
            {
                interactable = view.ChainingDistanceInputField.IsFilled.Value && view.MaxChainLengthInputField.IsFilled.Value;
            }

            view.ButtonOk.interactable = interactable;
        }

        void CloseAndRefreshInputFields()
        {
            SetIsActive(false);
            RefreshInputFields();
        }

        /// <summary>
        /// Zeroes all three fields after a close; every Open writes its own values afterwards.
        /// </summary>
        private void RefreshInputFields()
        {
            view.RegularDistanceInputField.SetValue(0);
            view.ChainingDistanceInputField.SetValue(0);
            view.MaxChainLengthInputField.SetValue(0);
        }

        /// <summary>
        /// The argument is not read. The current units are queried from UnitsConverter and applied
        /// to all three captions.
        /// </summary>
        void OnUnitsChangedHandler(UnitsEnum units)
        {
            var feetUnits = UnitsConverter.IsCurrentUnitsFeets();

            view.RegularDistanceInputField.SetUnits(feetUnits);
            view.ChainingDistanceInputField.SetUnits(feetUnits);
            view.MaxChainLengthInputField.SetUnits(feetUnits);
        }

        /// <summary>
        /// Hiding disposes the video player so the preview stops with the popup; showing goes
        /// straight to the base.
        /// </summary>
        protected override void SetIsActive(bool value)
        {
            if(!value)
            {
                view.VideoPlayer.Dispose();
            }
            base.SetIsActive(value);
        }

        /// <summary>
        /// Two entries, regular then chained; choosing one switches mode through SetIsRegularMode.
        /// </summary>
        void InitDropdown()
        {
            var items = new List<DropdownOptions>()
            {
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_Regular, null, null, () => SetIsRegularMode(true)),
                new DropdownOptions(UserText.ClashDetection_GroupingPopups_Chained, null, null, () => SetIsRegularMode(false)),
            };

            view.ProximityTypeDropdown.SetOptions(items);
        }

        /// <summary>
        /// Lengths are in feet. MaxLength is 0 for regular results, and both lengths are 0 when
        /// canceled.
        /// </summary>
        public struct Result
        {
            public bool IsCanceled;
            public bool IsRegular;
            public float Distance;
            public float MaxLength;
        }
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Scene references for ProximityPopup; SetIsRegularMode shows or hides the three input fields.
    /// </summary>
    public class ProximityPopupView : PopupBaseView
    {
        public Text ProximityTypeDropdownButtonCaption;
        public AppProfiler.Dropdown ProximityTypeDropdown;
        public ProximityInputField RegularDistanceInputField;
        public ProximityInputField ChainingDistanceInputField;
        public ProximityInputField MaxChainLengthInputField;
        public VideoPlayerComponent VideoPlayer;
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Groups by room. The rule has no settings, so every method returns fixed values built from
    /// the static BrickName, shared by all instances.
    /// </summary>
    public class RoomsGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        public static string BrickName = "Room";

        public bool HasBrick => true;
        public GroupingItem ConvertToAPIGroupingItem()
        {
            return new GroupingItem(SClashesTestGrouping.TypeEnum.Room);
        }

        public string GetBrickName()
        {
            return BrickName;
        }

        public string GetGroupingName()
        {
            return GetBrickName();
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            return new SClashesNameFormatItem()
            {
                Key = (int)SClashesTestGrouping.NameFormatKeys.SelectionRoom,
                Text = GetBrickName()
            };
        }
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Popup for choosing one of the four A/B selection values, with a preview video for the
    /// current choice.
    /// </summary>
    public class PopupSelectionAB : PopupBase
    {
        public static PopupSelectionAB Instance => Singleton<PopupSelectionAB>.Instance;

        protected override PopupBaseView baseView => view;

        [SerializeField]
        private PopupSelectionABView view = default;

        private Action<CloseResult> callback;

        protected override void Awake()
        {
            base.Awake();
            InitRadioGroup();
        }

        public void Open(eSelectionABValue value, Action<CloseResult> callback)
        {
            // Select raises OnValueChanged only when the index changes. RefreshVideo is therefore
            // called directly so the clip plays even when the value matches the previous one.
            SetIsActive(true);

            this.callback = callback;

            view.SelectionRadioGroup.Select((int)value);
            RefreshVideo((int)value);
        }

        protected override void OnCloseWithOkHandler()
        {
            callback?.Invoke(new CloseResult(false, view.SelectionRadioGroup.Value));
            SetIsActive(false);
        }

        protected override void OnCloseWithCancelHandler()
        {
            // Cancel reports -1 cast to eSelectionABValue, so callers check IsCanceled before
            // reading Value.
            callback?.Invoke(new CloseResult(true, -1));
            SetIsActive(false);
        }

        private void InitRadioGroup()
        {
            GroupingPopupHelper.FillRadioGroupAsABSelectionGroup(view.SelectionRadioGroup);
            // Each user change of the radio selection replays the matching preview clip.
            view.SelectionRadioGroup.OnValueChanged += RefreshVideo;
        }

        protected override void SetIsActive(bool value)
        {
            if(!value)
            {
                view.VideoPlayer.Dispose();
            }
            base.SetIsActive(value);
        }

        void RefreshVideo(int type)
        {
            var value = (eSelectionABValue) type;
            view.VideoPlayer.Play(GetVideoClip(value), true);
        }

        /// <summary>
        /// Both A choices share the Element A clip. Every other value, including GeometryB, uses
        /// the Element B clip.
        /// </summary>
        private VideoClip GetVideoClip(eSelectionABValue selection)
        {
            string videoName = string.Empty;

            if (selection == eSelectionABValue.ElementA || selection == eSelectionABValue.GeometryA)
            {
                videoName = "ClashingType_Element A";
            }
            else
            {
                videoName = "ClashingType_Element B";
            }

            VideoClip clip = null;
            if (!string.IsNullOrEmpty(videoName))
            {
                clip = Resources.Load<VideoClip>(videoName);
            }

            return clip;
        }

        public struct CloseResult
        {
            public bool IsCanceled;
            public eSelectionABValue Value;

            public CloseResult(bool canceled, int value)
            {
                this.IsCanceled = canceled;
                this.Value = (eSelectionABValue)value;
            }
        }
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    public class PopupSelectionABView : PopupBaseView
    {
        [Header("Selection AB View")]
        public SelectionAB.SelectionABRadioGroupController SelectionRadioGroup;
        public VideoPlayerComponent VideoPlayer;
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Groups by which clash participant the value comes from, element or geometry on side A or B.
    /// </summary>
    public class SelectionABGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        public eSelectionABValue Value { get; private set; }
        public bool HasBrick => true;

        public SelectionABGroupingRule(eSelectionABValue value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Rebuilds from an API item by casting its int Select field back to eSelectionABValue.
        /// </summary>
        public SelectionABGroupingRule(GroupingBySelection rule) : this((eSelectionABValue)rule.Selection.Select)
        {

        }

        public string GetGroupingName()
        {
            return GetBrickName();
        }

        /// <summary>
        /// Each known value maps to a fixed label. Any other value logs an error and returns an
        /// empty string.
        /// </summary>
        public string GetBrickName()
        {
            switch (Value)
            {
                case eSelectionABValue.ElementA:
                    return "Element A";
                case eSelectionABValue.GeometryA:
                    return "Geometry A";
                case eSelectionABValue.ElementB:
                    return "Element B";
                case eSelectionABValue.GeometryB:
                    return "Geometry B";
                default:
                    Debug.LogError("Unhandled value");
                    return string.Empty;
            }
        }

        public void SetValue(eSelectionABValue value)
        {
            this.Value = value;
        }

        public GroupingItem ConvertToAPIGroupingItem()
        {
            // The API receives the selection as its int value.
            var item = new GroupingBySelection(new SGroupingBySelection() { Select = (int)Value });
            return item;
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            // Unlisted values keep the Text key.
            var key = SClashesTestGrouping.NameFormatKeys.Text;

            switch (Value)
            {
                case eSelectionABValue.ElementA:
                    key = SClashesTestGrouping.NameFormatKeys.SelectionElementA;
                    break;
                case eSelectionABValue.ElementB:
                    key = SClashesTestGrouping.NameFormatKeys.SelectionElementB;
                    break;
                case eSelectionABValue.GeometryA:
                    key = SClashesTestGrouping.NameFormatKeys.SelectionGeometryA;
                    break;
                case eSelectionABValue.GeometryB:
                    key = SClashesTestGrouping.NameFormatKeys.SelectionGeometryB;
                    break;
                default:
                    break;
            }

            return new SClashesNameFormatItem
            {
                Key = (int)key,
                Text = GetBrickName()
            };
        }
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Groups by space. The rule has no settings and returns fixed values built from the static
    /// BrickName.
    /// </summary>
    public class SpaceGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        public static string BrickName = "Space";

        public bool HasBrick => true;
        public GroupingItem ConvertToAPIGroupingItem()
        {
            return new GroupingItem(SClashesTestGrouping.TypeEnum.Space);
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            return new SClashesNameFormatItem()
            {
                Key = (int)SClashesTestGrouping.NameFormatKeys.SelectionSpace,
                Text = GetBrickName()
            };
        }

        public string GetBrickName()
        {
            return BrickName;
        }

        public string GetGroupingName()
        {
            return GetBrickName();
        }
    }
}

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// Groups by zone. The rule has no settings and returns fixed values built from the static
    /// BrickName.
    /// </summary>
    public class ZonesGroupingRule : IGroupingRule, GroupNameBricks.IBrick
    {
        public static string BrickName = "Zone";

        public bool HasBrick => true;
        public GroupingItem ConvertToAPIGroupingItem()
        {
            return new GroupingItem(SClashesTestGrouping.TypeEnum.Zone);
        }

        public string GetBrickName()
        {
            return BrickName;
        }

        public string GetGroupingName()
        {
            return GetBrickName();
        }

        public SClashesNameFormatItem GetAsNameFormat()
        {
            return new SClashesNameFormatItem
            {
                Key = (int)SClashesTestGrouping.NameFormatKeys.SelectionZone,
                Text = GetBrickName()
            };
        }
    }
}
