/*
 * Shows a popup where the user builds one property condition. On OK it narrows the scene selection
 * to items that are both currently selected and match that condition. Open initialises the picker
 * once, loads the given condition into it and enables the canvas. Picker edits re-check whether OK
 * may be pressed and queue a layout pass, which Update runs while the popup is shown. Cancel only
 * hides the canvas. The popup's gesture handler is added once to Panels3D as a gesture blocker.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using vim;
using static ralveto.Project.Props5.Search;
using Set = ralveto.Project.Props5.Search.Set;
using static global::HelperV5;

namespace SelInspector
{
	public class FilterByColumnPopup : MonoBehaviour
	{
		/// <summary>
		/// Resolved through the shared Singleton helper rather than a field of this class.
		/// </summary>
		public static FilterByColumnPopup Instance => aux.Singleton<FilterByColumnPopup>.Instance;

		[SerializeField] private Canvas					canvas;
		[SerializeField] private Button					buttonOk;
		[SerializeField] private Button					buttonCancel;
		[SerializeField] private RectTransform			propertyConditionRT;
		[SerializeField] private PropertyConditionPicker propertyConditionPicker;
		[SerializeField] private PropertyConditionLayout propertyConditionLayout;
		[SerializeField] private GUIGesturesHandler5	gestureHandler;

		private bool isInit;
		private bool needRefreshPropertyConditionLayout;

		/// <summary>
		/// Visibility is tracked only by the canvas enabled flag, so Update still runs while hidden
		/// and checks this first.
		/// </summary>
		private bool isActive => canvas.enabled;

		public void Open(PropertyCondition propCondition)
		{
			// The picker's Init runs on the first Open instead of in Awake, and only once.
			if (!isInit)
			{
				isInit = true;
				propertyConditionPicker.Init();
			}
			PropertyConditionData data = new PropertyConditionData(propCondition); // Создаём PropertyConditionData
			propertyConditionPicker.Refresh(data); // Обновляем данные на PropConditionPicker

			// OK is enabled only when the loaded condition has all required fields filled.
			RefreshButtonOkInteractable();
			RefreshPropertyConditionLayout();
			HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
			SetIsActive(true);
		}

		public IGestureHandler GetBlocker() => gestureHandler;

		#region INTERNAL

		private void Awake() {
			buttonOk.onClick.AddListener(ButtonOk_ClickHandler);
			buttonCancel.onClick.AddListener(ButtonCancel_ClickHandler);

			propertyConditionPicker.OnUserSelectionChanged += () =>
			{
				RefreshButtonOkInteractable();
				RefreshPropertyConditionLayout();
			};
			aux.LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker());
		}
		private void Update() {
			// В Awake не работает.
			if (isActive)
			{
				// The layout needs the condition area's current rect width, so it waits for
				// Update. A request made while hidden stays queued until the popup is shown.
				if (needRefreshPropertyConditionLayout)
				{
					needRefreshPropertyConditionLayout = false;
					propertyConditionLayout.RefreshLayout(propertyConditionRT.rect.width, PropertyConditionLayout.Layout.TwoRows);
				}
			}
		}

		private void ButtonOk_ClickHandler() {
			BuildAndApplySmartSelection();

			SetIsActive(false);
			Statistics.AddStat(StatActionType.SmartSelectionOKClicked, null);
		}
		private void BuildAndApplySmartSelection() {
			// Создаём новый Leaf.
			PropertyCondition.FlagsEnum flags = 0;
			// Builds the condition from the picker's current selection with no flags set.
			PropertyCondition propCondition = CreatePropertyCondition(propertyConditionPicker.GetSelection(), flags);

			// The set request ANDs the current selection with the new condition, so the result
			// holds only items in both.
			SetCondition setCondition = BuildSetCondition(propCondition);

			// Тот самый запрос на набор.
			System.Action<SceneBuilder.TreeModelResult> onModelRequestResult = new System.Action<SceneBuilder.TreeModelResult>((SceneBuilder.TreeModelResult result) =>
			{
				// Failures are only logged; the popup is hidden by the OK handler either way.
				if (result != SceneBuilder.TreeModelResult.SUCCESS)
				{
					Debug.LogError("Can't apply selection");
				}
			});

			SceneBuilder.Instance.TreeModel.RequestSetIsSelected(setCondition, onModelRequestResult); 
		}
		private SetCondition BuildSetCondition(PropertyCondition propCondition) {
			// Формируем запрос на набор
			Set.Token token1 = new Set.Token(Set.TokenEnum.Condition, SceneBuilder.Instance.TreeModel.GetCurrentSelection());
			Set.Token token2 = new Set.Token(Set.TokenEnum.AND, null);
			Set.Token token3 = new Set.Token(Set.TokenEnum.Condition, propCondition);
			// Token order is current selection, then AND, then the new condition. The selection is
			// read when OK is pressed, not when the popup opened.
			List<Set.Token> list = new List<Set.Token>() { token1, token2, token3 };

			return GetSetConditionFromTokens(list, false, Set.ResolutionEnum.Any);
		}
		private void RefreshButtonOkInteractable() {
			PropertyConditionData data = propertyConditionPicker.GetSelection();
			buttonOk.interactable = data.IsAllRequiredFieldsFilled;
		}
		private void RefreshPropertyConditionLayout() {
			needRefreshPropertyConditionLayout = true;
		}
		private void ButtonCancel_ClickHandler() {
			SetIsActive(false);
		}
		private void SetIsActive(bool value) {
			canvas.enabled = value;
		}

		#endregion
	}
}
