/*
 * Presents one section-box condition inside the Find Items condition list on top of the shared
 * single-condition presenter. It stores the condition, marks it findable only when it has exactly
 * six section cuts, and passes the view's test, apply-to-3D, edit and use-current-box requests on
 * as its own events for the owner to handle. Subscribing and unsubscribing each extend the base
 * handling with the same four view events.
 */
using input2;
using System;
using System.Collections.Generic;
using ralveto;
using static ralveto.Project.Props5.Search;
using static vim.Marker;
using vim;
using vim.SearchProto;
using Plane = vim.Marker.Plane;
using Condition = ralveto.Project.Props5.Search.Condition;
using SectionBoxCondition = ralveto.Project.Props5.Search.SectionBoxCondition;

namespace FindItems
{
    public class SectionBoxConditionPresenter : BaseSingleConditionPresenter<SectionBoxConditionView, SectionBoxSettingsDropdown>
	{
		public SectionBoxConditionPresenter(SectionBoxConditionView prefab, bool isInGroup) : base(prefab, isInGroup)
		{
            // The row height is taken from the prefab at construction, before any view instance
            // exists.
            height = prefab.Height;
        }

        public SectionBoxCondition condition { get; private set; }

        public event Action OnTestSelectionRequested;
        public event Action OnApplyTo3D_Requested;
        public event Action<List<Plane>> OnUseCurrent3DSectionBoxAsCondition_Requested;
        public event Action OnEdit_Requested;

        public List<Plane> GetPlanesCopy()
        {
            // Returns a new list so callers can change it without touching the condition's own cut
            // list; null means the box is not complete.
            if (IsFindAvailable.Value)
            {
                return new List<Plane>(condition.Sectioncuts);
            }
            return null;
        }
		public void Refresh(SectionBoxCondition condition)
		{
			this.condition = condition;
			// A box counts as complete only with exactly six cuts; a null cut list or any other
			// count makes Find unavailable.
			SetIsFindAvailable(condition != null && condition.Sectioncuts?.Count == 6);
			RefreshView();
		}

		protected override void SubscribeForView()
		{
            base.SubscribeForView();

            // Each handler added here is removed in UnsubscribeFromView; the two lists must stay
            // paired.
            View.OnTestSelectionClick += View_OnTestSelectionClick;
            View.OnApplyTo3D_Requested += View_OnApplyTo3D_Requested;
            
            View.OnEditRequested += View_OnEditRequested;
            View.OnUseCurrent3DSectionBoxAsCondition_Requested += View_OnUseCurrent3DSectionBoxAsCondition_Requested;
        }

        protected override void UnsubscribeFromView()
		{
            base.UnsubscribeFromView();

            View.OnTestSelectionClick -= View_OnTestSelectionClick;
            View.OnApplyTo3D_Requested -= View_OnApplyTo3D_Requested;
            
            View.OnEditRequested -= View_OnEditRequested;
            View.OnUseCurrent3DSectionBoxAsCondition_Requested -= View_OnUseCurrent3DSectionBoxAsCondition_Requested;
        }


		private void View_OnTestSelectionClick()
		{
			OnTestSelectionRequested?.Invoke();
		}

        private void View_OnUseCurrent3DSectionBoxAsCondition_Requested(List<Plane> planes)
        {
			OnUseCurrent3DSectionBoxAsCondition_Requested?.Invoke(planes);
		}

		private void View_OnEditRequested()
		{
			OnEdit_Requested?.Invoke();
        }

		private void View_OnApplyTo3D_Requested()
		{
            OnApplyTo3D_Requested?.Invoke();
        }

		protected override Condition GetCondition()
		{
			// Returns the stored condition as is, which may be null before Refresh.
			return condition;
		}

        public override IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner)
        {
			// Lets the cloner pick its overload for this exact presenter type.
			return cloner.Clone(this);
        }
    }
}
