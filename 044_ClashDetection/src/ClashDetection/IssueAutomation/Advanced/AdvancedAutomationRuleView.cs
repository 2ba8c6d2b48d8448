/*
 * Unity view for one automation rule, and pooled as a prefab. It lays out the header, the
 * conditions container and the action area from heights the controller supplies, and spawns
 * condition views into its holder. It also shows the title in a normal panel or an edit panel, and
 * raises events for edit requests, completion, cancelation and removal. A click outside the open
 * edit panel cancels the edit after a short delay.
 */
using System.Collections;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Advanced
{
	public class AdvancedAutomationRuleView : MonoBehaviour, IAdvancedAutomationRuleTitleView, IViewPrefab
	{
		/// <summary>
		/// One cached WaitForSeconds shared by every instance and reused for each delayed cancel.
		/// </summary>
		private static readonly WaitForSeconds CancelDelay = new WaitForSeconds(0.1f);

		[Header("Base")]
		[SerializeField] 
		public float defaultHeight;
		
		[SerializeField] 
		public float staticHeight;
		
		[SerializeField] 
		public RectTransform holder;
		
		/// <summary>
		/// Extra height added for any rule whose index is above 0, when the "otherwise" label is
		/// shown.
		/// </summary>
		[SerializeField] 
		private float otherwiseTotalHeight;
		
		[SerializeField] 
		private GameObject otherwiseLabelHolder;
		
		[SerializeField] 
		public RectTransform dragElement;
		
		[SerializeField] 
		private float mainPaddingHorizontal;
		
		[SerializeField] 
		private float mainPaddingVertical;
		
		[SerializeField] 
		private RectTransform mainHolder;
		
		[SerializeField] 
		private float headerHeight;

		[Header("Title - regular view")]
		[SerializeField] 
		private GameObject titleHolderNormal;
		
		[SerializeField] 
		private ZText titleLabel;
		
		[SerializeField] 
		private Button titleEditBtn;

		[SerializeField]
		private Button removeRuleBtn;
		
		[Header("Title - edit view")]
		[SerializeField] 
		private RectTransform titleHolderEdit;
		
		[SerializeField] 
		private InputField titleInputField;
		
		[SerializeField] 
		private Button titleEditOKBtn;

		[Header("Conditions")]
		[SerializeField]
		private RectTransform conditionsOuterContainer;
		
		[SerializeField] 
		private RectTransform conditionsHolder;
		
		[SerializeField] 
		public AdvancedAutomationConditionView conditionPrefab;
		
		[SerializeField] 
		private float conditionsPaddingHorizontal;
		
		[SerializeField] 
		private float conditionsPaddingVertical;
		
		[Header("Action")]
		[SerializeField] 
		public AdvancedAutomationActionView actionView;
		
		private float totalAvailableWidth;

		public event System.Action OnEditTitleRequested;
		public event System.Action<string> OnEditTitleCompleted;
		public event System.Action OnEditTitleCanceled;
		public event System.Action OnRemoveRuleRequested;

		public GameObject GAME_OBJ => holder.gameObject;

		private void Awake()
		{
			titleEditBtn.onClick.AddListener(TitleEdit_OnClick);
			titleEditOKBtn.onClick.AddListener(TitleEdit_OnOkClick);
			titleInputField.onEndEdit.AddListener(TitleEdit_OnCompleted);
			removeRuleBtn.onClick.AddListener(RemoveRuleBtn_OnClick);
		}

		public void SetTotalAvailableWidth(float totalAvailableWidth)
		{
			this.totalAvailableWidth = totalAvailableWidth;
			
			actionView.SetTotalAvailableWidth(GetFreeWidthForAction(totalAvailableWidth));
			holder.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, totalAvailableWidth);
		}
		
		/// <summary>
		/// The label appears only for rules after the first, matching
		/// GetEstimateIndexBasedViewHeight.
		/// </summary>
		public void RefreshIndexBasedViews(int index)
		{
			otherwiseLabelHolder.gameObject.SetActive(index > 0);
		}

		public float GetEstimateIndexBasedViewHeight(int index)
		{
			float height = 0;

			if (index > 0)
			{
				height += otherwiseTotalHeight;
			}

			return height;
		}
		
		/// <summary>
		/// Rewrites every title control on each call; the input text is set without notification so
		/// that refreshing the display does not count as an edit.
		/// </summary>
		public void RefreshTitleView(string title, bool isViewOnly, bool isEditingNow)
		{
			bool prevTitleEditActiveState = titleHolderEdit.gameObject.activeSelf;
			
			titleHolderNormal.SetActive(isEditingNow == false);
			titleLabel.text = title;
			titleEditBtn.gameObject.SetActive(isViewOnly == false);
			removeRuleBtn.gameObject.SetActive(isViewOnly == false);
			
			titleHolderEdit.gameObject.SetActive(isEditingNow);
			titleInputField.SetTextWithoutNotify(title);
			titleInputField.interactable = isViewOnly == false;
			UIHelperShared.SetPassive(titleEditOKBtn, isViewOnly);
			dragElement.gameObject.SetActive(isViewOnly == false);

			// Focus is requested only when the edit panel goes from hidden to shown, not on every
			// refresh while editing.
			if (isEditingNow && prevTitleEditActiveState == false)
			{
				TryFocusTitleEditInput();
			}
		}

		private void TitleEdit_OnOkClick()
		{
			titleInputField.DeactivateInputField();
		}
		
		/// <summary>
		/// Conditions are inset by both the main and the condition padding, actions by the main
		/// padding only; with width 400, main padding 20 and condition padding 10, conditions get
		/// 370 and the action 380.
		/// </summary>
		public float GetFreeWidthForCondition(float totalAvailableWidth)
		{
			return totalAvailableWidth - (mainPaddingHorizontal + conditionsPaddingHorizontal);
		}
		
		public float GetFreeWidthForAction(float totalAvailableWidth)
		{
			return totalAvailableWidth - mainPaddingHorizontal;
		}

		/// <summary>
		/// Stacks from the top inside mainHolder: conditions below the header, then the action.
		/// Example: header 40, conditions 100 plus padding 10 makes 110 at offset 40, and the
		/// action starts at 150.
		/// </summary>
		public void RefreshLayout(float indexHeight, float conditionsHeight, float actionsHeight)
		{
			float yOffset = headerHeight;
			conditionsHeight += conditionsPaddingVertical;
			
			conditionsOuterContainer.SetInsetAndSizeFromParentEdge(
				RectTransform.Edge.Top,
				yOffset,
				conditionsHeight);

			yOffset += conditionsHeight;

			actionView.holder.SetInsetAndSizeFromParentEdge(
				RectTransform.Edge.Top,
				yOffset,
				actionsHeight);

			// mainHolder itself is pushed down by indexHeight, leaving room for the "otherwise"
			// label above it.
			float mainHolderHeight = headerHeight + conditionsHeight + actionsHeight + mainPaddingVertical;
			
			mainHolder.SetInsetAndSizeFromParentEdge(
				RectTransform.Edge.Top,
				indexHeight,
				mainHolderHeight);
		}

		/// <summary>
		/// Width depends on the value stored by SetTotalAvailableWidth, so that must run before the
		/// first spawn.
		/// </summary>
		public AdvancedAutomationConditionView SpawnConditionView(int index)
		{
			var conditionView = conditionPrefab.Spawn(conditionsHolder);
			conditionView.SetTotalAvailableWidth(GetFreeWidthForCondition(totalAvailableWidth));
			conditionView.RectTransform.SetSiblingIndex(index);
			return conditionView;
		}

		private void TryFocusTitleEditInput()
		{
			if (titleHolderEdit.gameObject.activeSelf && !titleInputField.isFocused)
			{
				titleInputField.ActivateInputField();
			}
		}

		private void TitleEdit_OnClick()
		{
			OnEditTitleRequested?.Invoke();
		}

		private void TitleEdit_OnCompleted(string text)
		{
			OnEditTitleCompleted?.Invoke(text);
		}

		private void RemoveRuleBtn_OnClick()
		{
			OnRemoveRuleRequested?.Invoke();
		}

		/// <summary>
		/// Polled every frame while the edit panel is open; cancelation reaches listeners 0.1 s
		/// after the outside click.
		/// </summary>
		private void LateUpdate()
		{
			if (IsTitleExternalClick)
			{
				StartCoroutine(CancelTitleEditWithDelay());
			}
		}

		private bool IsTitleExternalClick => titleHolderEdit.gameObject.activeSelf && UnityHelpersShared.CheckExternalClick(titleHolderEdit);

		private IEnumerator CancelTitleEditWithDelay()
		{
			yield return CancelDelay;
			OnEditTitleCanceled?.Invoke();
		}

		public void SetPosition(float x, float y)
		{
			// Unity UI anchored y grows upward, so y is negated to place rules downward as y
			// increases.
			holder.anchoredPosition = new Vector2(x, -y);
		}

		public void AfterSpawn()
		{
		}

		public void BeforeRelease()
		{
		}

		public void CallRecycle()
		{
			ElementsPool.Release(this, false);
		}
	}
}
