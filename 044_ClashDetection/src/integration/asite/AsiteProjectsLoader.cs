/*
 * Wraps the callback-based AsiteHelper.RequestProjects as an ILoader, packing the result and the
 * workspaces (null when the answer is null) into one LoadResult.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.CDE.Asite;

namespace integration.asite
{
	public class AsiteProjectsLoader : loader.ILoader<loader.LoadResult<IReadOnlyList<Workspace>>>
	{
		public void Load(Action<loader.LoadResult<IReadOnlyList<Workspace>>> loadHandler)
		{
			AsiteHelper.RequestProjects((ResultInfo result, AnswerWorkspaces answer) =>
			{
				loadHandler?.Invoke(new loader.LoadResult<IReadOnlyList<Workspace>>(answer?.Workspaces, result));
			});
		}
	}
}
