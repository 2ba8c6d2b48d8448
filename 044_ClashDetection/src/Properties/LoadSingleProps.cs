/*
 * Loads every property of one entity through the scene operations queue, delivering an OK result
 * to the callback and logging any other. TryStart does nothing while its own request runs or while
 * the queue or tree model is busy, so a caller such as a mode's Tick has to keep calling it until
 * it starts.
 */
using static SceneBuilder;
using static ralveto.Project.Props5;
using System;
using amazon.lib;
using aux;
using loader;


namespace Properties
{
	public class LoadSingleProps : ILoader
	{
		Action<TreeModelResultAllProps> OnEndLoading;
		bool inProgress;
		public bool InProgress => inProgress;
		
		private EntityID entity;
		private TreeModelCancelToken cancelToken;

		public LoadSingleProps(EntityID entity, Action<TreeModelResultAllProps> onDone)
		{
			this.entity = entity;
			OnEndLoading = onDone;
		}

		public async void TryStart()
		{
			if (!inProgress && !SceneOperationsQueue.Instance.IsOperationInProgressOrTreeModelBuzy())
			{
				inProgress = true;

				// With no tree model, an empty OK result is handed to the callback at once instead
				// of a request being queued.
				if (SceneBuilder.Instance?.TreeModel == null)
				{
					var result = new TreeModelResultAllProps()
					{
						Result = TreeModelResult.OK
					};
					HandleEndRequest(result);
				}
				else
				{
					var result = await SceneOperationsQueue.Instance.EnqueueTreeModelOperation(
						$"Load properties of {entity}",
						(cancelToken) => {
							this.cancelToken = cancelToken;
							return SceneBuilder.Instance
								.TreeModel.GetAllPropsAsync(entity, cancelToken);
						},
						TreeModelResultAllProps.From);

					HandleEndRequest(result);
				}
			}
		}

		public void StopLoad()
		{
			if (inProgress)
			{
				inProgress = false;
				SceneBuilder.Instance.TreeModel.Cancel(cancelToken);
				OnEndLoading = null;
			}
		}
		
		void HandleEndRequest(TreeModelResultAllProps props)
		{
			if (props.Result == TreeModelResult.OK)
			{
				OnEndLoading?.Invoke(props);
			}
			else
			{
				UnityEngine.Debug.LogError($"Error on loading props : {props.Result}");
			}
		}
	}
}
