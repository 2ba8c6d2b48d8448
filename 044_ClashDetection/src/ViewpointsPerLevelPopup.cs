/*
 * A Unity popup where the user picks a loaded linked model whose levels are used, a model (or all
 * models) whose bounds give the horizontal extents, and top and bottom offsets, then creates one
 * viewpoint for each pair of neighbouring levels. Show builds a PopupModel, and assigning it to
 * Model hooks its change events to UpdateData and to a repaint flag. Update repaints only while
 * the popup is visible and flagged, so several changes in a frame cost one Repaint. OK queues
 * CreateViewpoints on the scene operations queue and hides the popup. Hiding resets the comboboxes
 * and releases the model.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using documents;
using iGUI;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ralveto;
using ralveto.db;
using static ralveto.Project;
using vim;
using vim.AppOp;
using visual.scene;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;

// ReSharper disable once CheckNamespace
[RequireComponent(typeof(Canvas))]
public sealed class ViewpointsPerLevelPopup :
    UIBehaviour,
    input2.IToggleConsumer,
    input2.IConsumer,
    ClashDetection.IPopupVisible
{
	/// <summary>
	/// Canvas taken in Start; enabling or disabling it is what shows or hides the popup.
	/// </summary>
	private Canvas holder;

	public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();

	#region Common

	[Header("Common")] [SerializeField] private Area5 okElement;

	[SerializeField] private Text okTitleElement;

	[SerializeField] private Area5 cancelElement;

	#endregion

	#region Models

	[Header("Models")] [SerializeField] private LinkedModelsCombobox modelToUseFromController;

	[SerializeField] private LinkedModelsCombobox extentsDefinedByController;

	#endregion

	#region Preview

	[Header("Preview")] [SerializeField] private RectTransform previewContainer;

	[SerializeField] private LevelsPreviewController levelsCollection;

	[Space]
	[SerializeField] private RectTransform warningContainer;

	[SerializeField] private Text warningTitleElement;

	#endregion

	#region Offset

	[Header("Offset")] [SerializeField] private InputField topOffsetInputField;

	[SerializeField] private Text topOffsetUnitsElement;

	[Space]
	[SerializeField] private InputField bottomOffsetInputField;

	[SerializeField] private Text bottomOffsetUnitsElement;

	#endregion

	#region Comment

	[Header("Comment")] [SerializeField] private Text informationElement;

	#endregion

	/// <summary>
	/// Set by FireRepaintRequest and cleared in Update after Repaint, so change events only mark
	/// work instead of redrawing at once.
	/// </summary>
	private bool _doesNeedRepaint;

	IGetEventedProperty<bool> ClashDetection.IPopupVisible.VisibleProp => IsVisible;

	/// <summary>
	/// Runs the will-hooks before the canvas is toggled and the did-hooks after it, so hiding ends
	/// with Release dropping the model.
	/// </summary>
	private void UpdateVisibility(bool value)
	{
		if (value)
			OnViewWillAppear();
		else
			OnViewWillDisappear();

		holder.enabled = value;

		if (value)
			OnViewDidAppear();
		else
			OnViewDidDisappear();
	}

	private void OnViewWillAppear()
	{
		holder.HackRefreshCanvasPixelPerfect();
	}

	private void OnViewDidAppear()
	{
		FireRepaintRequest();
	}

	private void OnViewWillDisappear()
	{
		modelToUseFromController.ResetView();
		extentsDefinedByController.ResetView();
	}

	private void OnViewDidDisappear()
	{
		Release();
	}

	private void FireRepaintRequest()
	{
		_doesNeedRepaint = true;
	}

	/// <summary>
	/// Copes with a null Model by showing empty offsets and a disabled OK button.
	/// </summary>
	private void Repaint()
	{
		modelToUseFromController.FireRepaintRequest();
		extentsDefinedByController.FireRepaintRequest();

		levelsCollection.FireRefreshRequest();

		var (warningSourceMessage, descriptionMessage) = FormMessages(
			Model?.ModelToUseFromId.Value ?? Props5.EntityIdNamed.Empty,
			levelsCollection.OrderedLevels?.Count ?? 0
		);

		var hasWarnings = !string.IsNullOrEmpty(warningSourceMessage);

		warningContainer.gameObject.SetActive(hasWarnings);
		warningTitleElement.text = warningSourceMessage;

		string topOffsetNumber, topOffsetUnits;
		(topOffsetNumber, topOffsetUnits) = Model != null
			? UnitsConverter.FormatLengthForInputField(Model.TopOffset.Value)
			: (string.Empty, string.Empty);
		this.topOffsetInputField.text = topOffsetNumber;
		this.topOffsetUnitsElement.text = topOffsetUnits;

		string bottomOffsetNumber, bottomOffsetUnits;
		(bottomOffsetNumber, bottomOffsetUnits) = Model != null
			? UnitsConverter.FormatLengthForInputField(Model.BottomOffset.Value)
			: (string.Empty, string.Empty);
		this.bottomOffsetInputField.text = bottomOffsetNumber;
		this.bottomOffsetUnitsElement.text = bottomOffsetUnits;

		// Number of viewpoints that would be created, one fewer than the level count: 4 levels
		// give 3, 1 level gives 0, and no list gives -1.
		var levelsCount = (levelsCollection.OrderedLevels?.Count ?? 0) - 1;

		// OK needs both a levels model and an extents model chosen and at least one viewpoint to
		// create.
		var okButtonEnabled = Model is {ModelToUseFromId: {Value: {IsEmpty: false}}}
		                      && Model.ExtentsDefinedByModelId.Value.IsEmpty is false
		                      && levelsCount > 0;

		okElement.interactable = okButtonEnabled;

		informationElement.text = okButtonEnabled ? descriptionMessage : string.Empty;
		okTitleElement.text = okButtonEnabled ? string.Format(UserText.GetLocalizedString("Create {0} viewpoints"), levelsCount) : UserText.GetLocalizedString("Create viewpoints");
	}

	/// <summary>
	/// With no SceneBuilder only the unavailable message is returned. Otherwise "select a model"
	/// outranks "no levels", and a description appears only with two or more levels, e.g. 4 levels
	/// report 3 viewpoints.
	/// </summary>
	private static (string warningSourceMessage, string descriptionMessage) FormMessages(
		Props5.EntityIdNamed toUseFromDescriptor, int levelsCount)
	{
		if (SceneBuilder.Instance == null)
			return (UserText.LevelsPreviewUnabaliableNo3D, string.Empty);

		var toUseFromState = ModelStateHelper.GetLevelsModelState(toUseFromDescriptor);
		var isModelSelected = toUseFromState == ModelStateHelper.LevelsState.EXISTS_LOADED;
		var haveLevels = levelsCount != 0;
		var isNoLevelsInModel = isModelSelected && haveLevels is false;

		var warningMessage = isModelSelected is false
			? UserText.SelectTheModelToUseTheLevelsFrom
			: isNoLevelsInModel
				? UserText.NoLevelsInTheModel
				: string.Empty;

		var descriptionMessage = levelsCount > 1
			? string.Format(UserText.ViewpointsWillBeCreated, levelsCount - 1, toUseFromDescriptor.Name)
			: string.Empty;

		return (warningMessage, descriptionMessage);
	}

	/// <summary>
	/// Holds the popup's choices as evented properties and raises OnChanged when the model list,
	/// either model choice or the levels preview changes; the two offsets are not forwarded to
	/// OnChanged.
	/// </summary>
	private sealed class PopupModel
	{
		public readonly IEventedProperty<IReadOnlyList<Props5.EntityIdNamed>> OrderedLinkedModels =
			new EventedProperty<IReadOnlyList<Props5.EntityIdNamed>>();

		public readonly IEventedProperty<Props5.EntityIdNamed> ModelToUseFromId =
			new EventedProperty<Props5.EntityIdNamed>();

		public readonly IEventedProperty<Props5.EntityIdNamed> ExtentsDefinedByModelId =
			new EventedProperty<Props5.EntityIdNamed>();

		public readonly IEventedProperty<IReadOnlyList<SceneBuilder.LevelMem>> LevelsPreview =
			new EventedProperty<IReadOnlyList<SceneBuilder.LevelMem>>();

		public readonly IEventedProperty<double> TopOffset = new EventedProperty<double>(0);

		public readonly IEventedProperty<double> BottomOffset = new EventedProperty<double>(0);

		public event System.Action OnChanged;

		public PopupModel(IReadOnlyList<Props5.EntityIdNamed> orderedLinkedModels, Props5.EntityIdNamed modelToUseFrom)
		{
			OrderedLinkedModels.Value = orderedLinkedModels;
			ModelToUseFromId.Value = modelToUseFrom;
			LevelsPreview.Value = GetLevelsPreview(modelToUseFrom);

			// Changing the levels model recomputes the preview, which then raises its own change.
			ModelToUseFromId.OnChanged += value => LevelsPreview.Value = GetLevelsPreview(value);

			OrderedLinkedModels.OnChanged += _ => OnChanged?.Invoke();
			ModelToUseFromId.OnChanged += _ => OnChanged?.Invoke();
			ExtentsDefinedByModelId.OnChanged += _ => OnChanged?.Invoke();
			LevelsPreview.OnChanged += _ => OnChanged?.Invoke();
		}

		/// <summary>
		/// An empty descriptor gives null. Otherwise Levels stays null when there is no
		/// SceneBuilder or no map entry, and that null is still passed to FormOrderedLevelsList.
		/// </summary>
		private static IReadOnlyList<SceneBuilder.LevelMem> GetLevelsPreview(Props5.EntityIdNamed descriptor)
		{
			if (descriptor.Equals(Props5.EntityIdNamed.Empty))
				return null;

			System.Collections.ObjectModel.ReadOnlyCollection<SceneBuilder.LevelMem> Levels = null;

			SceneBuilder.Instance?.LinkToLevelsMap.TryGetValue(descriptor.EntityId, out Levels);

			return DBScenesManager.FormOrderedLevelsList(Levels);
		}
	}

	private PopupModel _model;

	/// <summary>
	/// Assigning the same instance does nothing. A new model has the repaint handler moved from the
	/// old one, its choices wired to UpdateData, and it is pushed to the controls at once.
	/// </summary>
	private PopupModel Model
	{
		get => this._model;
		set
		{
			if (this._model == value)
				return;

			if (this._model != null)
				this._model.OnChanged -= FireRepaintRequest;

			this._model = value;

			if (this._model != null)
			{
				this._model.OnChanged += FireRepaintRequest;
				this._model.ModelToUseFromId.OnChanged += id =>
				{
					UpdateData();
				};
				this._model.ExtentsDefinedByModelId.OnChanged += id =>
				{
					UpdateData();
				};
				this._model.LevelsPreview.OnChanged += levels =>
				{
					UpdateData();
				};
			}

			UpdateData();

			FireRepaintRequest();
		}
	}

	/// <summary>
	/// Copies model state into the child controls. Edit rights on both comboboxes follow whether
	/// the project allows adding viewpoints.
	/// </summary>
	private void UpdateData()
	{
		var orderedLinkedModels = Model?.OrderedLinkedModels.Value;
		var modelToUseFrom = Model?.ModelToUseFromId.Value ?? Props5.EntityIdNamed.Empty;

		this.modelToUseFromController.HasRightsToEdit =
			LoadedProject.Instance?.IsEnable(Marker.OP.AddViewpoints, true) ?? false;
		this.extentsDefinedByController.HasRightsToEdit =
			LoadedProject.Instance?.IsEnable(Marker.OP.AddViewpoints, true) ?? false;
		this.modelToUseFromController.UpdateData(orderedLinkedModels, modelToUseFrom);
		this.levelsCollection.OrderedLevels = Model?.LevelsPreview.Value;

		// The extents list is the model list with AllModels inserted as its first entry; an empty
		// or missing model list leaves it null.
		var listOfWholeModels = orderedLinkedModels is {Count: > 0}
			? new List<Props5.EntityIdNamed>(orderedLinkedModels)
			: null;
		listOfWholeModels?.Insert(0, Props5.EntityIdNamed.AllModels);

		var extentsDefinedBy = Model?.ExtentsDefinedByModelId.Value ?? Props5.EntityIdNamed.Empty;
		this.extentsDefinedByController.UpdateData(listOfWholeModels, extentsDefinedBy);
	}

	/// <summary>
	/// Parses the text as a length. Success stores the double in the given property. Failure logs
	/// the parser caption and requests a repaint so the field shows the model's stored value again.
	/// </summary>
	private void ValidateValue(string inputStr, IEventedProperty<double> property)
	{
		const AttribBase.ValueType valueType = AttribBase.ValueType.Length;

		if (ValueDataParser.TryParseInputFieldValue(inputStr, valueType, out var value))
		{
			property.Value = value.Value.Double;
		}
		else
		{
			var errorMessage = ValueDataParser.GetParserErrorCaption(valueType);

			Debug.Log($"can't validate value: '{inputStr}'\n{errorMessage}");

			FireRepaintRequest();
		}
	}

	/// <summary>
	/// Handlers below read Model without a null check, so they expect Show to have set it before
	/// the user can interact.
	/// </summary>
	protected override void Start()
	{
		base.Start();

		this.holder = GetComponent<Canvas>();

		hotkeys = InitializeHotkeys();

		modelToUseFromController.OnItemClicked += model =>
		{
			Model.ModelToUseFromId.Value = model;
		};
		extentsDefinedByController.OnItemClicked += model =>
		{
			Model.ExtentsDefinedByModelId.Value = model;
		};

		topOffsetInputField.onEndEdit.AddListener(input => ValidateValue(input, Model.TopOffset));
		bottomOffsetInputField.onEndEdit.AddListener(input => ValidateValue(input, Model.BottomOffset));

		// Reads every choice before hiding, since hiding releases the model.
		okElement.onPointerClickWasOccurred += data =>
		{
			var folderName = Model?.ModelToUseFromId.Value.Name;
			var orderedLevels = Model?.LevelsPreview.Value;

			var topOffset = Model?.TopOffset.Value ?? 0d;
			var bottomOffset = Model?.BottomOffset.Value ?? 0d;

			var extendsModel = Model?.ExtentsDefinedByModelId.Value.EntityId ?? Props5.EntityID.Empty;

			CreateViewpoints(folderName, orderedLevels, topOffset, bottomOffset, extendsModel);
			IsVisible.Value = false;
		};

		cancelElement.onPointerClickWasOccurred += data =>
		{
			IsVisible.Value = false;
		};

		IsVisible.OnChanged += UpdateVisibility;
		iGUIHelper.RegisterUI5Msg(IsVisible);

		holder.InitializeGestureSystemOnPanel3d();

		// Applies the starting value once, because UpdateVisibility only runs on later changes.
		UpdateVisibility(IsVisible.Value);
	}

	private void Update()
	{
		if (!IsVisible.Value)
			return;

		if (_doesNeedRepaint)
		{
			Repaint();
			_doesNeedRepaint = false;
		}
	}

	/// <summary>
	/// Starts from the level's link in the visual tab settings and falls back to Empty when that
	/// model is not existing and loaded.
	/// </summary>
	public void Show()
	{
		var orderedLinkedModels = HelperV5.GetProjectExistsAndLoadedModels();
		var modelToUseFrom = project.settings.VisualTabModelImpl.Instance.Level.LinkIdNamed;
		if (ModelStateHelper.GetModelState(modelToUseFrom) != ModelStateHelper.ModelIdState.EXISTS_LOADED)
			modelToUseFrom = Props5.EntityIdNamed.Empty;

		Show(orderedLinkedModels, modelToUseFrom);
	}

	public void Show(IReadOnlyList<Props5.EntityIdNamed> orderedLinkedModels, Props5.EntityIdNamed modelToUseFrom)
	{
		Model = new PopupModel(orderedLinkedModels, modelToUseFrom);

		IsVisible.Value = true;
	}

	private void Release()
	{
		Model = null;
	}

	public static ViewpointsPerLevelPopup Instance => Singleton<ViewpointsPerLevelPopup>.Instance;

	public static bool IsViewInstantiated => Singleton<ViewpointsPerLevelPopup>.IsInstantiated();

	/// <summary>
	/// Returns early without a folder name, with fewer than two levels, without a VIM root, or when
	/// the extents model's bounding box cannot be obtained.
	/// </summary>
	private static async void CreateViewpoints(string folderName,
		IReadOnlyList<SceneBuilder.LevelMem> orderedLevels, double topOffset, double bottomOffset,
		Props5.EntityID extendsModel)
	{
		if (string.IsNullOrEmpty(folderName) || orderedLevels?.Count < 2 || Scene.vimRoot == null)
			return;

		Vector3 generalMin = default, generalMax = default;
		var extendsModelAABB = SceneBuilder.Instance.TreeModel
			.GetAABB(extendsModel, out generalMin, out generalMax, true);
		if (extendsModelAABB == false)
			return;

		await SceneOperationsQueue.Instance.EnqueueThreadingAppOp("Create viewpoints per level", async ctx =>
		{
			// Widens the box along x only, by the same constant on both sides.
			const float offset = 6.56168f;
			generalMin.x -= offset;
			generalMax.x += offset;

			var viewpointsManager = Scene.vimRoot.ViewpointsManager;
			var viewpointCatalog = viewpointsManager.Root as ViewpointCatalogNode;
			// Camera looks straight down tilted by 5 degrees about the x axis, and the same
			// direction is used for every viewpoint.
			var viewDirection = Quaternion.Euler(5f, 0f, 0) * Vector3.down;

			var viewpointsToCreateCount = orderedLevels.Count - 1;
			var tasks = new List<Task<ViewpointsManager.ViewpointOperationResult>>(viewpointsToCreateCount);
			ViewpointNode viewpointToApply = null;
			// New viewpoints are ordered after the catalog's existing children.
			var firstViewpointOrder = viewpointCatalog?.ChildrenCount ?? 0;
			for (var levelIndex = 0; levelIndex < viewpointsToCreateCount; levelIndex++)
			{
				var currentLevel = orderedLevels[levelIndex];
				var lowerLevel = orderedLevels[levelIndex + 1];

				// The box spans from the next entry's elevation plus the bottom offset to the
				// current entry's elevation plus the top offset. Example: current 6, next 3, top
				// 0.5, bottom -0.2 give y from 2.8 to 6.5.
				generalMin.y = lowerLevel.elevation + (float) bottomOffset;
				generalMax.y = currentLevel.elevation + (float) topOffset;

				var cameraUpDirection = Scene3DHelperShared.CalculateUp(viewDirection);
				var cameraPosition =
					AdvancedCameraHelper.GetCameraByAABB(viewDirection, generalMin, generalMax, 0.5f);

				// Each viewpoint is named after its lower level inside a folder named after the
				// levels model. The section planes are built here, so each captures this
				// iteration's box before the next iteration changes it.
				var viewpointInfo = new ViewpointsManager.ParametersOfViewpointCreation()
				{
					viewpointPath = folderName + "/" + lowerLevel.name,
					order = firstViewpointOrder + levelIndex,
					parent = viewpointCatalog,
					cameraPosision = cameraPosition,
					cameraForward = viewDirection,
					cameraUp = cameraUpDirection,
					cameraFOV = UnityHelpersShared.Camera3d.fieldOfView,
					sectionCutPlanes = GetSectionCutPlanes(),
				};
				// All creations are started before any is awaited.
				var task = viewpointsManager.CreateOrUpdateViewpointAsync(ctx, viewpointInfo);
				tasks.Add(task);
			}

			// Failures other than user cancel are logged and skipped; the document of the last
			// remaining result, in list order, is the one applied afterwards.
			foreach (var result in await Task.WhenAll(tasks))
			{
				if (result.resInfo.IsUserCancel is false && result.resInfo.IsOk is false)
				{
					Debug.LogError($"CreateOrUpdateViewpointAsync result {result.resInfo.res}");
					continue;
				}

				viewpointToApply = result.document as ViewpointNode;
			}

			// An apply failure is only logged, and the operation still reports Ok.
			var applyViewpointResult = await viewpointsManager.ApplyViewPointAsync(ctx, viewpointToApply, new ViewpointsManager.ApplyViewParams(true, true));
			if (applyViewpointResult.IsOk is false)
			{
				Debug.LogError($"Apply viewpoint error : {applyViewpointResult.res}");
			}

			return ResultInfo.Ok;

			// Six planes bound the box: normals +x and +z through the max corner, -x and -z
			// through the min corner, and the cross product of forward and left, which is +y,
			// through max and its negation through min.
			IReadOnlyList<Plane> GetSectionCutPlanes()
			{
				var cutPlanes = new List<Plane>(6);

				var left = new Vector3(1f, 0f, 0f);
				var forward = new Vector3(0f, 0f, 1f);
				var planeInfo = new Plane(left, generalMax);
				cutPlanes.Add(planeInfo);

				planeInfo = new Plane(-left, generalMin);
				cutPlanes.Add(planeInfo);

				planeInfo = new Plane(forward, generalMax);
				cutPlanes.Add(planeInfo);

				planeInfo = new Plane(-forward, generalMin);
				cutPlanes.Add(planeInfo);

				var top = Vector3.Cross(forward, left).normalized;
				planeInfo = new Plane(top, generalMax);
				cutPlanes.Add(planeInfo);

				planeInfo = new Plane(-top, generalMin);
				cutPlanes.Add(planeInfo);

				return cutPlanes;
			}
		});
	}

	/// <summary>
	/// Registers the popup as an input blocker and binds Return to OK and Escape to cancel.
	/// </summary>
	private IEnumerable<TriggerData> InitializeHotkeys()
	{
        LSingleton<Input2>.Instance.RegisterBlocker(this);

        var hotkeys = new List<TriggerData>();
		
		hotkeys.Add(this.okElement.Generate(new HotKeyConfig(KeyCode.Return)));
		hotkeys.Add(this.cancelElement.Generate(new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
		
		return hotkeys;
	}

	private IEnumerable<TriggerData> hotkeys;

	/// <summary>
	/// After the hotkeys are matched all remaining input data is consumed.
	/// </summary>
	void IConsumer.Consume(IReusableData inputData)
	{
        Strategy.Consume(inputData, this.hotkeys);
        inputData.ConsumeAllData();
    }

	void IConsumer.Fill(Input2Log log)
	{
		log.Add(UnityHelpersShared.FullName(this));

		UIHelperShared.Fill(log, this.hotkeys, true);
	}

	/// <summary>
	/// The consumer counts as active only while the popup is visible.
	/// </summary>
	bool IToggleConsumer.IsActive => IsVisible.Value;
}
