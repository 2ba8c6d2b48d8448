/*
 * Shows properties for the selection while ignoring the last-interacted entity. A single selected
 * entity is loaded through one loader held by this mode, and Tick keeps calling TryStart on it
 * while it is not in progress. Only one loader exists at a time, since each new one stops the
 * previous.
 */
using static SceneBuilder;
using static ralveto.Project.Props5;
using System.Collections.Generic;
using loader;


namespace Properties
{
	public class DefaultMode : IPropMode
	{
		private PropertiesController.Context context;
		private ILoader loader;

		public bool ReactsToLastInteracted => false;
		
		public DefaultMode(PropertiesController.Context context)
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
			
			// Zero selected stops a running loader and shows the empty state; two or more
			// show the multi-entity view.
			var countSelected = model.CountSelected;
			if (countSelected == 0)
			{
				StopLoader();
				context.SetIsNoItemsSelectedEnabled();
				return;
			}
			StopLoader();
			if (countSelected == 1)
			{
				var entities = new List<EntityID>();
				model.GetSelected(entities, 0, 1);
				AddLoader(new LoadSingleProps(entities[0], HandleEndLoading));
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
		
		public void AddLoader(ILoader loader)
		{
			StopLoader();
			this.loader = loader;
		}
		
		/// <summary>
		/// Dropping the reference means a later StopLoader or Tick no longer touches the finished
		/// loader.
		/// </summary>
		void HandleEndLoading(TreeModelResultAllProps prop)
		{
			loader = null;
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
