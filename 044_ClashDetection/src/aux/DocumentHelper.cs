/*
 * Creates a new viewpoint through the scene operations queue, taking one of two paths depending on
 * whether the viewpoint tree view is visible. With the tree visible, its controller creates the
 * viewpoint, and if the new node would be hidden by the current filter or search, both are reset
 * so that it shows. Otherwise the viewpoint is added to the root catalog and a notification
 * announces it. Failures other than a user cancel are logged.
 */
using System;
using documents;
using ui6.windows;
using UnityEngine;
using static documents.ViewpointsManager;


#pragma warning disable CS1998 // This method lacks 'await' operators and will run synchronously. Consider using the 'await' operator to await non-blocking API calls, or 'await Task.Run(...)' to do CPU-bound work on a background thread.

namespace aux
{
	public static class DocumentHelper
	{
		/// <summary>
		/// This is async void, so callers cannot await it or catch its exceptions; it returns at
		/// once when no scene root is loaded.
		/// </summary>
		public static async void CreateNewViewpoint()
		{
			if (Scene.vimRoot == null)
				return;
			var viewpointsManager = Scene.vimRoot.ViewpointsManager;
			if (ViewpointTreeView.Instance.IsVisible)
			{
				var controller = ViewpointTreeView.Instance.Controller;
				var res = await SceneOperationsQueue.Instance.EnqueueThreadingAppOp("CreateNewViewpoint 1", async (ctx) => await controller.CreateNewViewpointAsync(ctx) , ViewpointOperationResult.From);
				if (res.resInfo.IsOk)
				{
					if (controller.IsNodeFiltered(res.document) ||
					    controller.IsSearchActive && !controller.DoesNodePresentInSearchResult(res.document))
					{
						Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter = SceneChangeTypeEnum.None;
						controller.ResetSearch();
					}
				}
				else if (!res.resInfo.IsUserCancel)
				{
					Debug.LogError($"CreateNewViewpoint result {res.resInfo.res}");
				}
			}
            else
			{
				var parent = viewpointsManager.Root as ViewpointCatalogNode;
				var res = await SceneOperationsQueue.Instance.EnqueueThreadingAppOp("CreateNewViewpoint 2",
					async (ctx) => await viewpointsManager.CreateNewViewpointAsync(ctx, parent, parent?.ChildrenCount ?? 0), ViewpointOperationResult.From);
				if (res.resInfo.IsOk)
				{
					var not = NotificationBuilder.Instance.BuildNewViewPointNotification(res.document);
					notifications.NotificationViewer.Instance.AddNotification(not);
				}
				else if (!res.resInfo.IsUserCancel)
				{
					Debug.LogError($"CreateNewViewpoint 2 result {res.resInfo.res}");
				}
			}
		}
	}
}
