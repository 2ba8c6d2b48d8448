/*
 * Loads the attribute values shared by the current selection through the scene operations queue
 * and hands an OK result to the callback; any other result is only logged. The cancel token is
 * captured when the queue runs the operation, so StopLoad can cancel it. StopLoad also drops the
 * callback so that a late result is not delivered. TryStart does nothing while a request is in
 * progress.
 */
using static SceneBuilder;

using System;
using loader;

namespace Properties
{
	public class LoadCommonProps : ILoader
	{
		bool inProgress;
		public bool InProgress => inProgress;
		
		Action<TreeModelResultCommonAttribValues> OnEndLoading;
		private TreeModelCancelToken cancelToken;
				
		public LoadCommonProps(Action<TreeModelResultCommonAttribValues> onLoading)
		{
			this.OnEndLoading = onLoading;
		}

		public async void TryStart()
		{
			if (inProgress == false)
			{
				inProgress = true;
				var result = await SceneOperationsQueue.Instance.EnqueueTreeModelOperation("Loading common properties", 
					(cancelToken) =>
					{
						this.cancelToken = cancelToken;
						return SceneBuilder.Instance.TreeModel.GetCommonAttribValuesForSelectedAsync(cancelToken);
					}, 
					TreeModelResultCommonAttribValues.From);
				HandleEndRequest(result);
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

		void HandleEndRequest(TreeModelResultCommonAttribValues props)
		{
			if (props.Result == TreeModelResult.OK)
			{
				OnEndLoading?.Invoke(props);
			}
			else
			{
				UnityEngine.Debug.LogError($"Error on loading common props : {props.Result}");
			}
		}
	}
}
