/*
 * Edits the transforms of one or more scene entities through a window. OpenWithEntities loads each
 * entity's unit transform into a TransformData list, and ScenesData compares those entries to find
 * which fields differ. The view then shows either the shared values or a "multiple values" state.
 * Apply writes the view back into every entry, replacing the origin or, when origins differ,
 * adding it as an offset. It then hands a lazily evaluated sequence to the undo/redo notification,
 * so SetUnitTransform calls and JSON statistics happen only as that sequence is enumerated. While
 * visible, the controller swallows all input, using Tab to cycle fields and Escape to collapse a
 * dropdown or close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json.Nodes;
using aux;
using Localization;
using settings;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ralveto;
using vim;
using Component = UnityEngine.Component;
using GameObject = UnityEngine.GameObject;
using Positioning = vim.Positioning;
using Transform = UnityEngine.Transform;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using EntityID = ralveto.Project.Props5.EntityID;
using Random = System.Random;
using Double = System.Double;
using Debug = UnityEngine.Debug;

/// <summary>
/// Registered as an input blocker in the constructor, so it receives input through Consume, which
/// does nothing while IsActive is false.
/// </summary>
public class TransformController : input2.IToggleConsumer, input2.IConsumer
{
    /// <summary>
    /// Set only by SetIsVisible; it gates both Consume and the deferred layout work in Update.
    /// </summary>
    public bool IsActive { get; private set; }
    TransformViewer viewer
    {
        get { return TransformViewer.Instance; }
    }

    /// <summary>
    /// One entry per entity, rebuilt by every OpenWithEntities; RefreshViewByCurrentData and
    /// CheckSceneDifferences call First(), so the list must be non-empty when the view is
    /// refreshed.
    /// </summary>
    private List<TransformWindow.TransformData> currentDatas = new ();
    /// <summary>
    /// The order of this list is the Tab order used by TrySelectNextElement: the three origin
    /// fields, then the rotation fields, then scale.
    /// </summary>
    private List<IMenuElement> hotKeysElements;
    
    //cached settings    
    private settings.ApplicationOptions CurrentSettings => Singleton<SettingsService>.Instance.CurrentSettings;

    /// <summary>
    /// Read from the settings service on every access, so unit changes apply without re-caching.
    /// </summary>
    private settings.UnitsEnum linearUnits => CurrentSettings.LinearUnits.Value;
    private AngularUnitsEnum angularUnits => (settings.AngularUnitsEnum)CurrentSettings.AngularUnits;

    private List<input2.TriggerData> triggers;

    /// <summary>
    /// When the entities' origins differ, the origin fields hold an offset added to each origin on
    /// Apply instead of an absolute position.
    /// </summary>
    bool IsOriginOffset => scenesData.HasFlag(DifferentFields.Origin);

    /// <summary>
    /// Extra height added to the scene name's preferred height when sizing its layout.
    /// </summary>
    private float sceneLayoutTopPartSize = 20f;
    /// <summary>
    /// Set by RefreshViewByCurrentData and cleared in Update, so the scene name layout is resized
    /// on a later viewer update rather than in the call that changed the text.
    /// </summary>
    private bool isSceneLayoutSizeDirty;
    ui6.Dropdown[] dropdowns;

    /// <summary>
    /// Static and shared by both localized-name lookups, so only the first missing translation
    /// across either of them is logged.
    /// </summary>
    static bool shownLocalizationError;

    /// <summary>
    /// Wires the viewer and settings once. The unit handlers are also called directly so the
    /// caption and angle fields match the current settings before any change event fires.
    /// VisibleProp is usable here because field initializers run before the constructor body.
    /// </summary>
    public TransformController()
    {
        viewer.Rotation.RotationAroundPointDropdown.OnSelectedCustomPoint += RotationAroundPointDropdown_OnSelectedCustomPoint;
        viewer.BtnApply.onClick.AddListener(Viewer_OnBtnApplyClicked);
        viewer.BtnCancel.onClick.AddListener(Viewer_OnBtnCancelClicked);
        viewer.BtnClose.onClick.AddListener(() => { SetIsVisible(false); });
        hotKeysElements = new List<IMenuElement>()
        {
            new InputFieldElement(viewer.OriginInputX),
            new InputFieldElement(viewer.OriginInputY),
            new InputFieldElement(viewer.OriginInputZ),
            new InputFieldElement(viewer.Rotation.InputDegrees),
            new InputFieldElement(viewer.Rotation.InputX),
            new InputFieldElement(viewer.Rotation.InputY),
            new InputFieldElement(viewer.Rotation.InputZ),
            new InputFieldElement(viewer.Scale.InputField)
        };
        
        CurrentSettings.LinearUnits.OnChanged += CurrentSettings_LinearUnitsChanged;
        CurrentSettings_LinearUnitsChanged(CurrentSettings.LinearUnits);
        CurrentSettings.AngularUnits.OnChanged += (units) => { viewer.Rotation.AngularUnitsChanged(units); };
        viewer.Rotation.AngularUnitsChanged(CurrentSettings.AngularUnits);
        
        iGUIHelper.RegisterUI5Msg(VisibleProp);

        LSingleton<input2.Input2>.Instance.RegisterBlocker(this);

        // Must run before any input arrives, because Consume passes the triggers list built here.
        InitHotkeys();
        InitInputFieldCheck();

        LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.Lowest, true);

        viewer.OnUpdate += Update;
        LocalizationImpl.Instance.OnLanguageWasChanged += () =>
        {
            RefreshOriginCaption();
        };
    }

    /// <summary>
    /// The window becomes visible only inside the callback given to
    /// RefreshCanEditCoordSystemsOrUnits, so the view is filled from the finished list of entries
    /// and never before their editability flags are refreshed.
    /// </summary>
    public void OpenWithEntities(IEnumerable<EntityID> entities)
    {
        currentDatas.Clear();
        RefreshInputFieldsContentType();

        foreach (EntityID entity in entities)
        {
            vim.UnitTransform transform = (vim.UnitTransform)SceneProps.Instance.GetUnitTransform(entity);
            var data = new TransformWindow.TransformData(entity, transform);

            currentDatas.Add(data);
        }

        TransformWindow.TransformData.RefreshCanEditCoordSystemsOrUnits(currentDatas, () =>
        {
            RefreshViewByCurrentData();
            SetIsVisible(true);
        });
    }

    /// <summary>
    /// Choosing a custom point hides the window so clicks go to the point picker. The picker is
    /// seeded with the first entry's rotationPoint, or null when there are no entries. A picked
    /// point is copied to every entry and enables its use. Cancelling only re-shows the window and
    /// leaves the entries unchanged.
    /// </summary>
    private void RotationAroundPointDropdown_OnSelectedCustomPoint(bool custom_point)
    {
        if (custom_point)
        {
            // Prevent transform input from left click while selecting rotation point
            SetIsVisible(false);

            TransformWindow.TransformData data = currentDatas.FirstOrDefault();
            Singleton<Position3dPointMode>.Instance.Show(data?.rotationPoint, point =>
            {
                foreach (TransformWindow.TransformData currentData in currentDatas)
                {
                    currentData.rotationPoint = point;
                    currentData.useRotationPoint = true;
                }

                viewer.Rotation.RotationAroundPointDropdown.SetSelectedText(true);
                SetIsVisible(true);
            }, () =>
            {
                SetIsVisible(true);
            });
        }
        else
        {
            // Switching back to the model origin turns the custom point off for every entry while
            // keeping the stored point.
            foreach (TransformWindow.TransformData currentData in currentDatas)
            {
                currentData.useRotationPoint = false;
            }

            viewer.Rotation.RotationAroundPointDropdown.SetSelectedText(false);
        }
    }

    private void Update()
    {
        if (IsActive && isSceneLayoutSizeDirty)
        {
            isSceneLayoutSizeDirty = false;
            RefreshSceneLayoutSize();
        }
    }

    /// <summary>
    /// The validators run on end of edit and normalize text in place: empty origins become zero,
    /// rotation fields are reparsed, and scale is made non-negative.
    /// </summary>
    void InitInputFieldCheck()
    {
        viewer.OriginInputX.onEndEdit.AddListener((string value) => ValidateOriginInputField(viewer.OriginInputX));
        viewer.OriginInputY.onEndEdit.AddListener((string value) => ValidateOriginInputField(viewer.OriginInputY));
        viewer.OriginInputZ.onEndEdit.AddListener((string value) => ValidateOriginInputField(viewer.OriginInputZ));
        viewer.Rotation.SetInputFieldValidator(ValidateFloatInputField);
        viewer.Scale.InputField.onEndEdit.AddListener((string value) => ValidateScaleComponent(viewer.Scale.InputField));
    }

    /// <summary>
    /// Only blank text is replaced; other text stays as typed because origins may carry unit
    /// suffixes that OriginStringToOutputData parses later.
    /// </summary>
    void ValidateOriginInputField(InputField field)
    {
        if (string.IsNullOrWhiteSpace(field.text))
        {
            field.text = "0";
        }
    }

    /// <summary>
    /// Unparseable text becomes "0", because FloatParse returns 0 when both of its parse attempts
    /// fail.
    /// </summary>
    void ValidateFloatInputField(InputField field)
    {
        float val = FloatParse(field.text);
        field.text = val.ToString();
    }

    /// <summary>
    /// In the multiple-values state the field is left untouched; otherwise a value such as -2 is
    /// rewritten as 2.
    /// </summary>
    void ValidateScaleComponent(InputField field)
    {
        if (viewer.Scale.IsMultipleView)
        {
            return;
        }

        float val = FloatParse(field.text);
        val = Mathf.Abs(val);
        field.text = val.ToString();
    }

    void CurrentSettings_LinearUnitsChanged(UnitsEnum units)
    {
        RefreshOriginCaption();
    }

    /// <summary>
    /// Picks the offset or origin caption format, inserts the current length unit suffix, and shows
    /// the offset helper only in offset mode. It is also called on language changes.
    /// </summary>
    void RefreshOriginCaption()
    {
        viewer.TextOrigin.text = string.Format(IsOriginOffset ? UserText.Transform_Offset : UserText.Transform_Origin, UnitsConverter.GetCurrentUnitsSuffix(AttribBase.ValueType.Length));

        viewer.OffsetHelperContainer.SetActive(IsOriginOffset);
    }

    /// <summary>
    /// First parses with the current culture. On failure it maps both ',' and '.' to the culture's
    /// decimal separator and tries again. In en-US, "1,5" fails at first, becomes "1.5", and yields
    /// 1.5; in de-DE, "1.5" becomes "1,5" and yields 1.5. Text that keeps two separators after
    /// mapping, such as "1,234.5", fails both times and returns 0.
    /// </summary>
    public static float FloatParse(string text)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var style = System.Globalization.NumberStyles.Float;
        float val;

        if (!float.TryParse(text, style, culture, out val)) // try to parse with current culture info
        {
            // Replace number separators symbols with current culture decimal symbol
            text = text.Replace(",", culture.NumberFormat.NumberDecimalSeparator);
            text = text.Replace(".", culture.NumberFormat.NumberDecimalSeparator);
            float.TryParse(text, style, culture, out val);
        }

        return val;
    }

    /// <summary>
    /// The origin fields accept any text in every unit, so unit suffixes and feet-and-inch
    /// lengths can be typed.
    /// </summary>
    void RefreshInputFieldsContentType()
    {
        static void RefreshOriginInputFieldsContentType(InputField origin, UnitsEnum units)
        {
            origin.contentType = InputField.ContentType.Standard;
        }

        RefreshOriginInputFieldsContentType(viewer.OriginInputX, linearUnits);
        RefreshOriginInputFieldsContentType(viewer.OriginInputY, linearUnits);
        RefreshOriginInputFieldsContentType(viewer.OriginInputZ, linearUnits);

        // The rotation and scale views set their own field content types.
        viewer.Rotation.RefreshContentType();
        viewer.Scale.RefreshContentType();
    }

    /// <summary>
    /// Showing refreshes the canvas pixel-perfect state before the window appears. IsActive,
    /// VisibleProp and the viewer are always set together.
    /// </summary>
    void SetIsVisible(bool value)
    {
        if (value)
        {
            HelperV5.HackRefreshCanvasPixelPerfect(viewer.gameObject);
        }

        IsActive = value;
        VisibleProp.Value = value;
        viewer.SetIsVisible(value);
    }

    /// <summary>
    /// Reused across openings; CheckSceneDifferences recomputes its flags and groups from scratch
    /// each time.
    /// </summary>
    readonly ScenesData scenesData = new ScenesData();

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    /// <summary>
    /// Fills the window from currentDatas. Wherever a field is not flagged as different, every
    /// entry matches the first within eps, so the first entry supplies the shown value.
    /// </summary>
    void RefreshViewByCurrentData()
    {
        string sceneDelimiter = "TransformWindow.SceneNameDelimiter".LocalizeString();
        viewer.TextSceneName.text = string.Join(sceneDelimiter, currentDatas.Select(d => d.Name));

        // Clear must run before CheckSceneDifferences empties positioningGroup; otherwise the
        // previous views would lose their last reference and never be recycled.
        Clear();
        scenesData.CheckSceneDifferences(currentDatas);

        List<ScenesData.PositioningGroup> positioningGroups = scenesData.positioningGroup;
        viewer.CoordinatesSystemContainer.SetActive(positioningGroups.Count > 0);

        string cadIdDelimiter = "TransformWindow.CadIdDelimiter".LocalizeString();
        foreach (ScenesData.PositioningGroup group in positioningGroups)
        {
            // Group titles list the host applications only when several entities are open; with
            // one entity CadsCaption stays null.
            if (currentDatas.Count > 1)
            {
                group.CadsCaption = string.Join(cadIdDelimiter, group.cadIds.Select(GetHostAppIDLocalizedName));
            }

            // Each positioning group gets its own coordinate system view spawned under the shared
            // parent.
            var view = viewer.CoordinateSystemViewPrefab.Spawn(viewer.CoordinatesSystemsParent);
            group.SetView(view);
        }

        {
            // The units control is shown if any entry can change units; the Units flag tells it
            // the values differ.
            bool canChangeUnits = scenesData.HasFlag(DifferentFields.CanChangeUnits);
            viewer.Units.SetIsVisible(canChangeUnits);
            if (canChangeUnits)
            {
                viewer.Units.Refresh(currentDatas, scenesData.HasFlag(DifferentFields.Units));
            }
        }
        TransformWindow.TransformData firstData = currentDatas.First();

        RefreshOriginCaption();

        // In offset mode the fields start at zero, so applying without edits adds nothing to any
        // origin.
        FillOriginVector(scenesData.HasFlag(DifferentFields.Origin) ? Vector3d.ZERO : firstData.Data.Origin);

        {
            bool canChangeRotate = scenesData.CanChangeRotate;
            // When rotations differ, the rotation controls show the multiple-values state and are
            // left unfilled.
            viewer.Rotation.SetIsMultipleValues(!canChangeRotate);
            if (canChangeRotate)
            {
                viewer.Rotation.RotationAroundPointDropdown.SetSelectedText(firstData.useRotationPoint);
                viewer.Rotation.InputDegrees.text = UnitsConverter.FormatAngleToString(firstData.Data.rotationAngle);
                viewer.Rotation.RefreshByVector3(firstData.Data.rotationVector);
            }
        }

        viewer.Scale.SetIsMultipleValues(!scenesData.CanChangeScale);
        if (scenesData.CanChangeScale)
        {
            // Only the x component is shown, so the scale is edited as a single uniform value.
            viewer.Scale.RefreshValue(firstData.Data.scale.x);
        }

        isSceneLayoutSizeDirty = true;
    }

    /// <summary>
    /// Sets the layout's minimum height to the text's preferred height plus sceneLayoutTopPartSize,
    /// for example 40 + 20 = 60.
    /// </summary>
    private void RefreshSceneLayoutSize()
    {
        float height = LayoutUtility.GetPreferredHeight(viewer.TextSceneName.rectTransform) + sceneLayoutTopPartSize;
        viewer.SceneNameLayout.minHeight = height;
    }

    /// <summary>
    /// The stored angle is in degrees: radian input is divided by Deg2Rad, so "3.14159" becomes
    /// about 180, and every other unit passes through unchanged.
    /// </summary>
    float ConvertTextValueToAngularData(string value)
    {
        float angle = FloatParse(value);

        switch (angularUnits)
        {
            case AngularUnitsEnum.Radian:
                return angle / Mathf.Deg2Rad;
            case AngularUnitsEnum.Degree:
                return angle;
            default:
                return angle;
        }
    }

    private Vector3d GetConvertedOriginVimVector()
    {
        return new Vector3d
            { x = OriginStringToOutputData(viewer.OriginInputX.text), y = OriginStringToOutputData(viewer.OriginInputY.text), z = OriginStringToOutputData(viewer.OriginInputZ.text) };
    }

    /// <summary>
    /// Parses the text as a length, so it may include unit suffixes. Blank or unparseable text
    /// counts as 0 instead of failing the apply.
    /// </summary>
    private double OriginStringToOutputData(string text)
    {
        if(string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        
        if (ValueDataParser.TryParseValue(text, AttribBase.ValueType.Length, out ValueData outputData) == false)
        {
            return 0;
        }
        
        return outputData.Value.Double;
    }

    /// <summary>
    /// Formats each axis with the current linear units and precision settings, keeping only the
    /// main part of the formatted result.
    /// </summary>
    void FillOriginVector(Vector3d vec)
    {
        UnitsEnum units = linearUnits;
        MeterAccuracyEnum meterAccuracy = (MeterAccuracyEnum)CurrentSettings.DecimalPrecision;
        FeetAccuracyEnum feetAccuracy = (FeetAccuracyEnum)CurrentSettings.FractionPrecision2;

        if (scenesData.HasFlag(DifferentFields.Origin))
        {
            vec = Vector3d.ZERO;
        }

        viewer.OriginInputX.text = UnitsConverter.FormatLengthToString(vec.x, units, meterAccuracy, feetAccuracy).main;
        viewer.OriginInputY.text = UnitsConverter.FormatLengthToString(vec.y, units, meterAccuracy, feetAccuracy).main;
        viewer.OriginInputZ.text = UnitsConverter.FormatLengthToString(vec.z, units, meterAccuracy, feetAccuracy).main;
    }

    /// <summary>
    /// The view is read into the entries before saving, and the window is hidden before statistics
    /// are recorded. GetData runs after the undo notification returns, so it holds only the entries
    /// that the notification enumerated.
    /// </summary>
    private void Viewer_OnBtnApplyClicked()
    {
        SceneBuilder.ClearSectionCut();
        RefreshCurrentDataByView();
        var stats = SaveCurrentData();
        SetIsVisible(false);
        Statistics.AddStat(StatActionType.ModelTransform, null, jsonParams: stats.GetData());
    }

    /// <summary>
    /// Copies the view back into every entry. Units and positioning change only where that entry
    /// allows it, while rotation and scale change only when all entries shared them.
    /// </summary>
    private void RefreshCurrentDataByView()
    {
        Vector3d vector = GetConvertedOriginVimVector();
        foreach (var currentData in currentDatas)
        {
            // A ref local, so the assignments below change the entry's stored transform rather
            // than a copy.
            ref vim.UnitTransform data = ref currentData.Data;
            
            var units = viewer.Units.GetUnits();
            if (units.HasValue 
                && currentData.CanChangeUnits)
            {
                data.units = units.Value;
            }
            if (CanChangePositioning(currentData))
            {
                // The positioning comes from the group that contains this entry's CadId; a group
                // whose view was never set yields null, and the positioning is left as is.
                var positioning = scenesData.positioningGroup.Find(gr => gr.cadIds.Contains(currentData.CadId))?.View.Positioning;
                if (positioning != null)
                {
                    // A positioning name that is not a PositioningType member is stored as
                    // UserDefined, and its original name is kept in positioning_name.
                    if (!Enum.TryParse(positioning.Name, out PositioningType type))
                    {
                        type = PositioningType.UserDefined;
                    }
                    data.positioning_type = type;
                    data.positioning_name = positioning.Name;
                }
            }

            // Example in offset mode: an offset of 1 on X moves origins (5,0,0) and (7,0,0) to
            // (6,0,0) and (8,0,0). In absolute mode every entry receives the same origin.
            if (IsOriginOffset)
            {
                data.Origin += vector;
            }
            else
            {
                data.Origin = vector;
            }

            if(scenesData.CanChangeRotate)
            {
                data.rotationAngle = ConvertTextValueToAngularData(viewer.Rotation.InputDegrees.text);
                data.rotationVector = viewer.Rotation.GetRotationVector3();
            }

            if(scenesData.CanChangeScale)
            {
                data.scale = viewer.Scale.GetValue();
            }
        }
    }
    /// <summary>
    /// True only for an entry that allows coordinate system changes and has at least one
    /// positioning.
    /// </summary>
    private static bool CanChangePositioning(TransformWindow.TransformData data)
    {
        return data != null
         && data.CanChangeCoordinateSystem
         && !data.Data.positionings.IsNullOrEmpty();
    }

    /// <summary>
    /// Builds a JSON summary of an apply. "modelSources" lists one host application id per
    /// processed model; value keys are written only when something changed; and "changedValues"
    /// collects which fields changed.
    /// </summary>
    public class StatisticData
    {
        /// <summary>
        /// Combination of changes in a particular model
        /// </summary>
        [Flags]
        public enum ChangedFlags
        {
            None = 0,
            originX = 1,
            originY = 2,
            originZ = 4,
            rotationAngle = 8,
            rotationPoint = 16,
            rotationVectorX = 32,
            rotationVectorY = 64,
            rotationVectorZ = 128
        }

        private readonly JsonObject _stats;
        readonly List<string> _changedValues = new();
        public StatisticData(HostApp.Id id)
        {
            _stats = new JsonObject { ["modelSources"] = new JsonArray { id.ToString() } };
        }

        public StatisticData()
        {
            _stats = new JsonObject { ["modelSources"] = new JsonArray() };
        }

        public static StatisticData CollectStatistics(HostApp.Id cadId, in vim.UnitTransform from, in vim.UnitTransform to)
        {
            var stats = new StatisticData(cadId);
            
            stats.CollectStatisticsInternal(from, to);
            return stats;
        }

        /// <summary>
        /// Appends the model's source id and records its differences into the same JSON object, so
        /// one instance covers every model of an apply.
        /// </summary>
        public void AddStatistics(HostApp.Id cadId, in vim.UnitTransform from, in vim.UnitTransform to)
        {
            _stats["modelSources"].AsArray().Add(cadId.ToString());
            CollectStatisticsInternal(from, to);
        }

        /// <summary>
        /// Units and positioning are recorded only when they differ. Origin and rotation decide for
        /// themselves, and scale is compared within eps cast to float.
        /// </summary>
        private void CollectStatisticsInternal(in vim.UnitTransform from, in vim.UnitTransform to)
        {
            if (from.units != to.units)
                AddUnits(to.units);
            if (from.positioning_type != to.positioning_type)
                AddPositioning($"{to.positioning_type}{(to.positioning_type == PositioningType.UserDefined ? "; " + to.positioning_name : "")}");
            {
                var origin = to.Origin;
                var prevOrigin = from.Origin;
                AddOrigin(origin, prevOrigin);
            }


            // Called for every model; AddRotation returns early when nothing changed, but a custom
            // rotation point always counts as a change.
            AddRotation(to.rotationAngle, from.rotationAngle, 
                to.rotationVector, from.rotationVector, to.useRotationPoint);

            if (!vim.Vector3.IsEquals(to.scale, from.scale, (float)eps))
                AddScale(to.scale);
        }

        public void AddUnits(vim.Units units)
        {
            _stats["units"] = units.ToString();
            _changedValues.Add("units");
        }

        public void AddPositioning(string name)
        {
            _stats["coordinateSystem"] = name;
            _changedValues.Add("coordinateSystem");
        }

        /// <summary>
        /// Writes the new origin only when some axis moved by at least eps. With several models
        /// each write replaces "origin", so the last changed model's value is kept, while the flag
        /// names accumulate.
        /// </summary>
        public void AddOrigin(in Vector3d origin, in Vector3d prev_origin)
        {
            ChangedFlags flags = ChangedFlags.None;

            if(!AlmostEqual(prev_origin.x, origin.x))
                flags |= ChangedFlags.originX;

            if(!AlmostEqual(prev_origin.y, origin.y))
                flags |= ChangedFlags.originY;
            
            if(!AlmostEqual(prev_origin.z, origin.z))
                flags |= ChangedFlags.originZ;

            if (flags == ChangedFlags.None)
                return;
            
            _stats["origin"] =
                new JsonArray { origin.x, origin.y, origin.z };

            _changedValues.AddRange(flags.ToString().Split(","));
        }

        public void AddRotation(float rotationAngle, float prevRotationAngle, in vim.Vector3 rotationVector, in vim.Vector3 prevRotationVector, bool customPoint)
        {
            ChangedFlags flags = ChangedFlags.None;
            if(!AlmostEqual(rotationAngle, prevRotationAngle))
                flags |= ChangedFlags.rotationAngle;

            if(!AlmostEqual(prevRotationVector.x, rotationVector.x))
                flags |= ChangedFlags.rotationVectorX;

            if(!AlmostEqual(prevRotationVector.y, rotationVector.y))
                flags |= ChangedFlags.rotationVectorY;

            if(!AlmostEqual(prevRotationVector.z, rotationVector.z))
                flags |= ChangedFlags.rotationVectorZ;

            if (customPoint)
                flags |= ChangedFlags.rotationPoint;

            if (flags == ChangedFlags.None)
                return;
            
            // As with the origin, these keys hold the values of the last model whose rotation
            // counted as changed.
            _stats["rotationAngle"] = rotationAngle;
            _stats["rotationPoint"] = $"{(customPoint? "Custom point" : "Model origin")}";
            // Formatted with the invariant culture, so the vector uses '.' as its decimal
            // separator whatever the user's culture.
            _stats["rotationVector"] = FormattableString.Invariant($"({rotationVector.x}, {rotationVector.y}, {rotationVector.z})");

            _changedValues.AddRange(flags.ToString().Split(","));
        }

        public void AddScale(in vim.Vector3 scale)
        {
            // Only the x component is recorded, matching the single uniform scale field.
            _stats["scale"] = scale.x;
            _changedValues.Add("scale");
        }
        /// <summary>
        /// Finish writes the deduplicated change names and clears the list, so a second call with
        /// no new changes keeps the earlier array.
        /// </summary>
        public JsonObject GetData()
        {
            Finish();
            return _stats;
        }

        private void Finish()
        {
            if (_changedValues.Count > 0)
            {
                _stats["changedValues"] =
                    new JsonArray(_changedValues.Distinct().Select(static s => (JsonNode)s).ToArray());
                _changedValues.Clear();
            }
        }
    }

    /// <summary>
    /// The stopwatch is disposed when the method returns, after the undo notification has done its
    /// work with the sequence.
    /// </summary>
    StatisticData SaveCurrentData()
    {
        using var log = LogStopwatch.New($"Apply UnitTransform changes");

        var stats = new StatisticData();

        V50.UndoRedo3D.Instance.NotifyGonnaChangeTrasform(GetUnitTransformDiff(stats));

        return stats;
    }

    /// <summary>
    /// An iterator: nothing runs until the caller enumerates it. Each step applies one entry and
    /// yields its old and new transform. It also records statistics as it goes.
    /// </summary>
    private IEnumerable<(EntityID, vim.UnitTransform, vim.UnitTransform)> GetUnitTransformDiff(StatisticData stats)
    {
        // With a single entry this starts true, so that entry is always applied as the last one.
        bool wasSomeAttributeApplied = currentDatas.Count == 1;
        foreach (var data in currentDatas)
        {
            using var cadLog = LogStopwatch.New($"cad: '{data.Name}'");

            // Read before SetUnitTransform so the yielded pair and the statistics compare against
            // the old value.
            var prev_transform = SceneProps.Instance.GetUnitTransform(data.CurrentEntity);
            // True only for the final entry, and only if the list has one entry or an earlier
            // SetUnitTransform succeeded. Example: with three entries where only the second
            // succeeds, the third gets last = true; if the first two fail, it gets false.
            var last = wasSomeAttributeApplied
             && currentDatas[^1] == data;
            Vector3? rotationPoint = data.useRotationPoint ? data.rotationPoint : null;
            var trans = SceneProps.Instance.SetUnitTransform(data.CurrentEntity, ref data.Data, ref rotationPoint, false, last);
            if (trans.IsOk == false)
            {
                Debug.LogError(trans);
            }
            else
            {
                wasSomeAttributeApplied = true;
            }
            
            // Taken after SetUnitTransform, which receives the data by ref; statistics and the
            // yielded value use it even when the call failed.
            var new_transform = data.Data;
            stats.AddStatistics(data.CadId, prev_transform, new_transform);
            yield return (data.CurrentEntity, prev_transform, new_transform);
        }
    }

    /// <summary>
    /// Nothing is written back. The next OpenWithEntities rebuilds currentDatas, so rotation point
    /// choices made before Cancel are dropped.
    /// </summary>
    void Viewer_OnBtnCancelClicked()
    {
        SetIsVisible(false);
    }

    /// <summary>
    /// Returns every group's view to its pool; the group list itself is emptied later by
    /// CheckSceneDifferences.
    /// </summary>
    void Clear()
    {
        if (scenesData.positioningGroup?.Count > 0)
        {
            foreach (var coordinateSystemListItem in scenesData.positioningGroup)
            {
                coordinateSystemListItem.Release();
            }
        }
    }

    void InitHotkeys()
    {
        triggers = new List<input2.TriggerData>()
        {
            new ("Select next inputField", TrySelectNextElement, new input2.HotKeyConfig(KeyCode.Tab, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)),
            new ("Close window", EscKeyHandler, new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.FullMatch_Blocker_NotLetter))
        };
        
        // Fixed dropdowns; the coordinate system dropdowns change with each opening and are added
        // by AllDropdowns.
        dropdowns = new ui6.Dropdown[] { viewer.Units.Dropdown, viewer.Rotation.RotationAroundPointDropdown };
    }

    /// <summary>
    /// Lazily yields the fixed dropdowns first, then each positioning group's dropdown, skipping
    /// groups that have no view.
    /// </summary>
    private IEnumerable<ui6.Dropdown> AllDropdowns()
    {
        foreach (var dropdownBase in dropdowns)
        {
            yield return dropdownBase;
        }
        
        foreach (var group in scenesData.positioningGroup)
        {
            if(group.View != null)
                yield return group.View.Dropdown;
        }
    }

    /// <summary>
    /// One Escape collapses only the first expanded dropdown found; the window closes only when
    /// none is expanded.
    /// </summary>
    void EscKeyHandler()
    {
        bool tryToConsumeByDropdowns()
        {
            var dropdownBases = AllDropdowns();
            if (!dropdownBases.Any())
                return false;
            
            foreach (ui6.Dropdown dropdownBase in dropdownBases)
            {
                if (dropdownBase.Expanded)
                {
                    dropdownBase.Expanded = false;
                    return true;
                }
            }
            return false;
        }

        if (!tryToConsumeByDropdowns())
        {
            SetIsVisible(false);
        }
    }

    /// <summary>
    /// Dropdowns see the input first, then the Tab and Escape triggers. All data is then consumed
    /// so nothing behind the window reacts while it is active.
    /// </summary>
    public void Consume(input2.IReusableData inputData)
    {
        if (IsActive == false)
            return;
        
        viewer.Units.Dropdown.Consume(inputData);
        viewer.Rotation.RotationAroundPointDropdown.Consume(inputData);

        input2.Strategy.Consume(inputData, triggers);

        inputData.ConsumeAllData();
    }

    /// <summary>
    /// Moves focus from the focused field to the next active one, wrapping around. With eight
    /// fields and focus on scale (index 7), the next index is 0. If no other field is active, the
    /// search stops back at the same field. With no field focused, index 0 is selected even if it
    /// is inactive.
    /// </summary>
    void TrySelectNextElement()
    {
        for (int i = 0; i < hotKeysElements.Count; i++)
        {
            if (hotKeysElements[i].IsSelected)
            {
                hotKeysElements[i].Deselect();
                int nextIdx = (i + 1) % hotKeysElements.Count;
                while (hotKeysElements[nextIdx].IsActive == false && nextIdx != i)
                {
                    nextIdx = (nextIdx + 1) % hotKeysElements.Count;
                }
                hotKeysElements[nextIdx].Select();
                return;
            }
        }

        hotKeysElements[0].Select();
    }

    public void Fill(input2.Input2Log log)
    {
    }

    public IGestureHandler GetBlocker()
    {
        return viewer.gestureHandler;
    }
    
    /// <summary>
    /// The extension of the entry's name selects a point cloud type; a negative type falls back to
    /// the host application's name.
    /// </summary>
    public static string GetLocalizedCadName(TransformWindow.TransformData data)
    {
        int type = PointCloud.GetType(Path.GetExtension(data.Name));
        if (type < 0)
        {
            return GetHostAppIDLocalizedName(data.CadId);
        }

        return GetLocalizedPointCloudType(type);
    }

    /// <summary>
    /// A lookup result equal to its key is treated as a missing translation, and the raw id is
    /// returned.
    /// </summary>
    public static string GetHostAppIDLocalizedName(HostApp.Id id)
    {
        string path = $"TransformWindow.CadName.{id}";
        string localized = path.LocalizeString();
        if (path != localized)
        {
            return localized;
        }
        
        if (!shownLocalizationError)
        {
            shownLocalizationError = true;
            Debug.LogError($"Can't get localized name for cad {id}");
        }

        return id.ToString();
    }
    
    public static string GetLocalizedPointCloudType(int pointCloudType)
    {
        string key = PointCloud.GetKey(pointCloudType);
        // The "Unknown" key maps to the generic unknown-name text rather than a point cloud entry.
        if (key == "Unknown")
        {
            return "TransformWindow.CadName.Unknown".LocalizeString();
        }
        
        string path = "TransformWindow.PointCloudType." + key;
        string localized = path.LocalizeString();
        if (path != localized)
        {
            return localized;
        }

        if (!shownLocalizationError)
        {
            shownLocalizationError = true;
            Debug.LogError("Can't get localized name for pointCloud " + key);
        }
        
        return key;
    }

    class ScenesData
    {
        public class CadData
        {
            public DifferentFields flags;
            public UnitTransform UnitsTransform;
            public PositioningType positioning_type;
        }

        /// <summary>
        /// Entities whose positioning lists have the same names in the same order share one group
        /// and one view.
        /// </summary>
        public class PositioningGroup
        {
            public UnitTransform UnitsTransform;
            public DifferentFields flags;
            public TransformWindow.TransformCoordinateSystemView View;
            public string CadsCaption;
            public HashSet<HostApp.Id> cadIds = new HashSet<HostApp.Id>();

            /// <summary>
            /// The current positioning is preselected unless the group's members disagree, in which
            /// case nothing is selected. Without positionings, an identity UserDefined option is
            /// the one preselected.
            /// </summary>
            public void SetView(TransformWindow.TransformCoordinateSystemView view)
            {
                View = view;
                view.RefreshTitle(CadsCaption);

                if (UnitsTransform.positionings?.Count > 0)
                {
                    view.RefreshOptions(UnitsTransform.positionings,
                        flags.HasFlag(DifferentFields.Positioning) ? null : UnitsTransform.FindCurrentPositioning());
                }
                else
                {
                    Positioning USER_DEFINED = new Positioning
                    {
                        Name = PositioningType.UserDefined.ToString(),
                        Transform = Transform_d.CreateIdentity()
                    };
                    view.RefreshOptions(
                        UnitsTransform.positionings,
                        flags.HasFlag(DifferentFields.Positioning) ? null : USER_DEFINED);
                }
            }

            /// <summary>
            /// Setting View to null after recycling makes a second Release a no-op.
            /// </summary>
            public void Release()
            {
                if (View != null)
                {
                    View.Recycle();
                    View = null;
                }
            }
        }

        DifferentFields differentFields;

        public bool HasFlag(DifferentFields flag) => differentFields.HasFlag(flag);

        public bool CanChangeRotate => differentFields.HasFlag(DifferentFields.Rotate) == false;
        
        public bool CanChangeScale => differentFields.HasFlag(DifferentFields.Scale) == false;

        public readonly List<PositioningGroup> positioningGroup = new List<PositioningGroup>();

        /// <summary>
        /// Compares every entry with the first and flags each field that differs; groups are
        /// rebuilt only from entries that pass CanChangePositioning.
        /// </summary>
        public void CheckSceneDifferences(IReadOnlyList<TransformWindow.TransformData> currentDatas)
        {
            differentFields = DifferentFields.None;
            positioningGroup.Clear();
            
            // Lists are equal when they are the same object or have the same names in the same
            // order, so ["A","B"] and ["B","A"] form separate groups.
            static bool Equals(List<Positioning> positionings1, List<Positioning> positionings2)
            {
                if (ReferenceEquals(positionings1, positionings2))
                    return true;
                if (positionings1 == null || positionings2 == null)
                    return false;
                if (positionings1.Count != positionings2.Count)
                    return false;
                
                for (int i = 0; i < positionings1.Count; i++)
                {
                    if (positionings1[i].Name != positionings2[i].Name)
                    {
                        return false;
                    }
                }

                return true;
            }

                UnitTransform data = currentDatas.First().Data;
                
                // Starts empty and takes the units of the first entry that may change units, so
                // entries that cannot change units are never compared.
                Units? H_units = default;
                var H_origin = data.Origin;
                double H_rotationAngle = data.rotationAngle;
                var H_rotationVector = data.rotationVector;
                var H_scale = data.scale;
                
                foreach (var d in currentDatas)
                {
                    if (CanChangePositioning(d) )
                    {
                        var positioningGroup = this.positioningGroup.Find(gr => Equals(gr.UnitsTransform.positionings, d.Data.positionings));
                        
                        if (positioningGroup == null)
                        {
                            positioningGroup = new PositioningGroup { UnitsTransform = d.Data };
                            this.positioningGroup.Add(positioningGroup);
                        }
                        else
                        {
                            // A group is flagged when a member's positioning type differs from
                            // that of the group's first member.
                            if (d.Data.positioning_type != positioningGroup.UnitsTransform.positioning_type)
                            {
                                positioningGroup.flags |= DifferentFields.Positioning;
                            }
                        }
                        positioningGroup.cadIds.Add(d.CadId);
                    }

                    if (d.CanChangeUnits)
                    {
                        differentFields |= DifferentFields.CanChangeUnits;
                        if (H_units == null)
                            H_units = d.Data.units;
                        else if (H_units.Value != d.Data.units)
                        {
                            differentFields |= DifferentFields.Units;
                        }
                    }

                    if (!d.Data.Origin.Equals(H_origin, eps))
                    {
                        differentFields |= DifferentFields.Origin;
                    }

                    // Angle differences are judged with the absolute tolerance eps; rotationVector
                    // and scale use the same tolerance cast to float.
                    if (!AlmostEqual(H_rotationAngle , d.Data.rotationAngle))
                    {
                        differentFields |= DifferentFields.Rotate;
                    }

                    if (!vim.Vector3.IsEquals(d.Data.rotationVector, H_rotationVector, (float)eps))
                    {
                        differentFields |= DifferentFields.Rotate;
                    }

                    if (!vim.Vector3.IsEquals(d.Data.scale, H_scale, (float)eps))
                    {
                        differentFields |= DifferentFields.Scale;
                    }
                }
        }
    }

    /// <summary>
    /// Bit flags. CanChangeUnits records a capability of some entry rather than a difference
    /// between entries.
    /// </summary>
    [Flags]
    enum DifferentFields
    {
        None = 0,
        Origin = 1 << 0,
        Rotate = 1 << 1,
        Scale = 1 << 2,
        Units = 1 << 3,
        Positioning = 1 << 4,
        CanChangeUnits = 1 << 5,
        CanChangeCoordinateSystem = 1 << 6,
    }

    /// <summary>
    /// Absolute tolerance shared by all comparisons here, whatever the size of the values.
    /// </summary>
    const double eps = 1e-9;

    /// <summary>
    /// Strictly less than, so a difference of exactly eps counts as a change.
    /// </summary>
    static bool AlmostEqual(double a, double b)
    {
        return System.Math.Abs(a - b) < eps;
    }

    /// <summary>
    /// Minimal focus contract that Tab cycling uses, so it never touches InputField directly.
    /// </summary>
    public interface IMenuElement
    {
        bool IsActive { get; }
        bool IsSelected { get; }
        void Select();
        void Deselect();
    }

    class InputFieldElement : IMenuElement
    {
        InputField field;
        public bool IsSelected => this.field.isFocused;
        /// <summary>
        /// Uses the object's own active flag, so a field inside an inactive parent still counts as
        /// active.
        /// </summary>
        public bool IsActive => this.field.gameObject.activeSelf;

        public InputFieldElement(InputField field)
        {
            this.field = field;
        }

        public void Select()
        {
            field.Select();
        }

        public void Deselect()
        {
            // Ends editing and drops focus from the field.
            field.DeactivateInputField();
        }
    }
}
