/*
 * Shows properties for the selection, preferring the entity last interacted with when it is still
 * selected. Any running load is stopped first. Then nothing selected shows the empty state, a
 * selected last-interacted entity is loaded and shown as such, one selected entity is loaded
 * normally, and more show the multi-entity view. For example, with three selected and the
 * last-interacted one among them, that entity alone is loaded.
 */
using static SceneBuilder;
using static ralveto.Project.Props5;
using System.Collections.Generic;
using loader;


namespace Properties
{
	public class LastInteractedMode : IPropMode
	{
		private PropertiesController.Context context;
		private ILoader loader;

		private bool showLastInteracted;
		public bool ReactsToLastInteracted => true;
		
		public LastInteractedMode(PropertiesController.Context context)
		{
			this.context = context;
		}

		public void Activate()
		{
			
		}

		public void Close()
		{
			
		}

		public void ReloadProps()
		{
			var model = SceneBuilder.Instance?.TreeModel;
			if (model == null)
			{
				return;
			}
			StopLoader();
			
			var countSelected = model.CountSelected;
			
			if (countSelected == 0)
			{
				context.SetIsNoItemsSelectedEnabled();
				return;
			}
			
			if (model.LastInteracted.HasValue)
			{
				if (model.GetIsSelected(model.LastInteracted.Value))
				{
					StartLoad(model.LastInteracted.Value, true);
					return;
				}
			}

			if (countSelected == 1)
			{
				var entities = new List<EntityID>();
				model.GetSelected(entities, 0, 1);
				StartLoad(entities[0], false);
			}
			else
			{
				context.ShowMultyEntities();
			}
		}
		
		void StopLoader()
		{
			loader?.StopLoad();
			loader = null;
		}

		private void StartLoad(EntityID entity, bool lastInteracted)
		{
			// Remembered so that HandleEndLoading picks the matching view when the result arrives.
			showLastInteracted = lastInteracted;
			AddLoader(new LoadSingleProps(entity, HandleEndLoading));
		}

		public void AddLoader(ILoader loader)
		{
			StopLoader();
			this.loader = loader;
		}
		
		private void HandleEndLoading(TreeModelResultAllProps prop)
		{
			loader = null;
			if (showLastInteracted)
			{
				context.ShowLastInteractedEntity(prop);
				return;
			}
			context.ShowEntity(prop);
		}
		
		public void Tick()
		{
			if (loader != null && !loader.InProgress)
			{
				loader.TryStart();
			}
		}
	}
}
