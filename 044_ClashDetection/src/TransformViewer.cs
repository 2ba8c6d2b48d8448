/*
 * Holds the widgets of a transform popup (scene name, units, coordinate system, origin, rotation
 * and scale) plus small helpers that fill them from data and read user input back. The units,
 * scale and layout helpers are mutable structs kept in fields, so their state persists only when
 * they are called through those fields; RotationField is a class. Each frame while the canvas is
 * enabled, Update raises OnUpdate for subscribers and then lets PopupLayout resize the popup to
 * fit its content, capped at maxHeight. SetIsVisible shows and hides the popup by toggling the
 * canvas.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using settings;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using vim;

public class TransformViewer : MonoBehaviour
{
    public Button BtnApply;
    public Button BtnCancel;
    public Button BtnClose;

    [SerializeField]
    private Canvas canvas;
    public GUIGesturesHandler5 gestureHandler;

    /// <summary>
    /// Upper bound for the popup height in RectTransform units; taller content is cut to this
    /// height.
    /// </summary>
    private const int maxHeight = 658;

    [SerializeField]
    private PopupLayout layout;

    /// <summary>
    /// Stored by value in the `layout` field. Calling it through that field keeps lastContentHeight
    /// between frames, while a copy would start again from zero.
    /// </summary>
    [System.Serializable]
    private struct PopupLayout
    {
        [SerializeField]
        private RectTransform popupContainer;
        [SerializeField]
        private RectTransform header;
        [SerializeField]
        private RectTransform content;
        [SerializeField]
        private RectTransform bottom;

        private float lastContentHeight;

        /// <summary>
        /// Only the content height is watched, so a header or bottom size change alone does not
        /// trigger a resize. lastContentHeight starts at 0, so the first frame with non-empty
        /// content always refreshes.
        /// </summary>
        public void Update()
        {
            if (lastContentHeight != this.GetHeight(this.content))
            {
                this.lastContentHeight = this.GetHeight(this.content);
                this.RefreshHeight();
            }
        }

        public void RefreshHeight()
        {
            // Example: header 60 + content 700 + bottom 50 = 810, capped to 658. With content 300
            // the total of 410 is used as is. Only the Y of sizeDelta changes.
            var height = this.GetHeight(this.header) + this.GetHeight(this.content) + this.GetHeight(this.bottom);
            height = Mathf.Min(TransformViewer.maxHeight, height);
            this.popupContainer.sizeDelta = this.popupContainer.sizeDelta.SetY(height);
        }

        private float GetHeight(RectTransform rt)
        {
            return rt.rect.height;
        }
    }

    public event System.Action OnUpdate;

    [Header("Scene Name")]
    public Text TextSceneName;
    public LayoutElement SceneNameLayout;

    /// <summary>
    /// isMultiple records that a mixed selection is shown, so GetUnits returns null instead of
    /// whatever value the dropdown happens to hold.
    /// </summary>
    [System.Serializable]
    public struct UnitsField
    {
        [SerializeField]
        private GameObject container;
        [SerializeField]
        private Text title;
        [SerializeField]
        private TransformWindow.UnitsDropdown dropdown;
        private bool isMultiple;

        public TransformWindow.UnitsDropdown Dropdown => this.dropdown;

        public void SetIsVisible(bool value)
        {
            this.container.SetActive(value);
        }

        public void Refresh(IReadOnlyList<TransformWindow.TransformData> data, bool multipleValue)
        {
            // Only entries with CanChangeUnits shape the title and the displayed value.
            var scenesOnlyWithUnits = data.Where(d => d.CanChangeUnits).ToList();

            if (scenesOnlyWithUnits.Count > 0)
            {
                string title;
                // This counts every entry, not only those with units, so any multi-item selection
                // gets the "applicable for" title.
                if (data.Count > 1)
                {
                    var format = UserText.Transform_Units_ApplicableFor;
                    // A pooled HashSet drops duplicate names, so two entries with the same
                    // localized CAD name appear once. HashSet order is not defined, so the listed
                    // order may vary.
                    using (CollectionPool<HashSet<string>, string>.Get(out HashSet<string> idx))
                    {
                        foreach (var transformData in scenesOnlyWithUnits)
                        {
                            idx.Add(TransformController.GetLocalizedCadName(transformData));
                        }

                        title = string.Format(format, string.Join(StringExtensions.LocalizeString("TransformWindow.CadIdDelimiter"), idx));
                    }
                }
                else
                {
                    title = StringExtensions.LocalizeString("Units");
                }

                this.title.text = title;

                // For a mixed selection the dropdown gets null, which also sets isMultiple.
                // Otherwise the first entry with units decides the shown value.
                this.RefreshUnits(multipleValue ? (Units?)null : scenesOnlyWithUnits[0].Data.units);
            }
            else
            {
                // With no unit-capable entries the title and dropdown keep their previous content,
                // and the case is only logged.
                Debug.LogError("Unexpected No scenes with units");
                amazon.lib.Log.WriteException("RefreshViewByCurrentData", new System.ApplicationException("Unexpected: No scenes with units"));
            }
        }

        public void RefreshUnits(Units? units)
        {
            this.dropdown.SetSelectedUnits(units);
            this.isMultiple = !units.HasValue;
        }

        public Units? GetUnits()
        {
            // null tells callers that several different units are selected and no single value
            // applies.
            if (this.isMultiple == true)
            {
                return null;
            }
            else
            {
                return this.dropdown.selectedValue;
            }
        }
    }
    [Header("Units")]
    public UnitsField Units;

    [Header("Coordinate System")]
    public GameObject CoordinatesSystemContainer;
    public Transform CoordinatesSystemsParent;
    public TransformWindow.TransformCoordinateSystemView CoordinateSystemViewPrefab;

    [Header("Origin")]
    public Text TextOrigin;
    public InputField OriginInputX;
    public InputField OriginInputY;
    public InputField OriginInputZ;
    public GameObject OffsetHelperContainer;

    /// <summary>
    /// A class, unlike the struct helpers, so references to it share one state.
    /// </summary>
    [System.Serializable]
    public class RotationField
    {
        public Text TextAboutVector;
        public TransformWindow.RotationPointsDropdown RotationAroundPointDropdown;
        public InputField InputDegrees;
        public InputField InputX;
        public InputField InputY;
        public InputField InputZ;
        [SerializeField]
        private GameObject warningContainer;

        /// <summary>
        /// Each call adds another listener to every field, so calling it twice makes the validator
        /// run twice per edit.
        /// </summary>
        public void SetInputFieldValidator(System.Action<InputField> validator)
        {
            this.InputDegrees.onEndEdit.AddListener((string value) => validator(this.InputDegrees));
            this.InputX.onEndEdit.AddListener((string value) => validator(this.InputX));
            this.InputY.onEndEdit.AddListener((string value) => validator(this.InputY));
            this.InputZ.onEndEdit.AddListener((string value) => validator(this.InputZ));
        }

        public void RefreshContentType()
        {
            InputField.ContentType contentType = InputField.ContentType.DecimalNumber;
            this.InputDegrees.contentType = contentType;
            this.InputX.contentType = contentType;
            this.InputY.contentType = contentType;
            this.InputZ.contentType = contentType;
        }

        public void RefreshByVector3(vim.Vector3 vec3)
        {
            this.InputX.text = vec3.x.ToString();
            this.InputY.text = vec3.y.ToString();
            this.InputZ.text = vec3.z.ToString();
        }

        /// <summary>
        /// Reads the rotation axis back from the three text fields through
        /// TransformController.FloatParse.
        /// </summary>
        public vim.Vector3 GetRotationVector3()
        {
            return new vim.Vector3() {
                x = TransformController.FloatParse(this.InputX.text),
                y = TransformController.FloatParse(this.InputY.text),
                z = TransformController.FloatParse(this.InputZ.text),
            };
        }

        public void AngularUnitsChanged(AngularUnitsEnum units)
        {
            this.TextAboutVector.text = units == AngularUnitsEnum.Deg ? UserText.Transform_Rotation_Deg : UserText.Transform_Rotation_Rad;
        }

        public void SetIsMultipleValues(bool value)
        {
            this.InputDegrees.interactable = !value;
            this.InputX.interactable = !value;
            this.InputY.interactable = !value;
            this.InputZ.interactable = !value;
            this.RotationAroundPointDropdown.Interactable = !value;

            // Clearing the texts avoids showing one item's numbers for a mixed selection. Passing
            // false re-enables the fields but restores no text, so values have to be set again.
            if (value)
            {
                this.InputDegrees.text = null;
                this.InputX.text = null;
                this.InputY.text = null;
                this.InputZ.text = null;
            }

            this.warningContainer.SetActive(value);
        }
    }
    [Header("Rotation")]
    public RotationField Rotation;

    [System.Serializable]
    public struct ScaleField
    {
        public InputField InputField;
        public GameObject MultipleValuesCaption;
        public GameObject Warning;

        /// <summary>
        /// Mirrors the last SetIsMultipleValues call so callers can tell a mixed view from an empty
        /// field.
        /// </summary>
        public bool IsMultipleView { get; private set; }

        public void RefreshContentType()
        {
            InputField.ContentType contentType = InputField.ContentType.DecimalNumber;
            this.InputField.contentType = contentType;
        }

        public void SetIsMultipleValues(bool value)
        {
            this.InputField.interactable = !value;

            if (value)
            {
                this.InputField.text = null;
            }

            this.MultipleValuesCaption.SetActive(value);
            this.Warning.SetActive(value);
            this.IsMultipleView = value;
        }

        public void RefreshValue(float value)
        {
            this.InputField.text = value.ToString();
        }

        public vim.Vector3 GetValue()
        {
            // One number scales all axes alike: text parsed as 2.5 gives (2.5, 2.5, 2.5).
            var value = TransformController.FloatParse(this.InputField.text);

            return new vim.Vector3()
            {
                x = value,
                y = value,
                z = value
            };
        }
    }
    [Header("Scale")]
    public ScaleField Scale;

    public static string MultipleValuesText => StringExtensions.LocalizeString("TransformWindow.MultipleValues");

    public static TransformViewer Instance => Singleton<TransformViewer>.Instance;
    public bool IsActive => this.canvas.enabled;

    public void SetIsVisible(bool value)
    {
        this.canvas.enabled = value;
    }

    void Update()
    {
        // Nothing runs while the canvas is disabled. OnUpdate subscribers run before the layout
        // check in the same frame.
        if (this.IsActive == true)
        {
            this.OnUpdate?.Invoke();
            this.layout.Update();
        }
    }
}
