// Asite.Workspace as the XML workspace list (CDE/Asite.ItemsAndAnswers.cs AnswerWorkspaces) and the attach/remap
// code (CDE/Asite.FileAndWorkspaceRequests.cs) use it: the full workspace id and its name, read from the
// Workspace_Id / Workspace_Name child nodes.
using System.Xml;

namespace amazon.lib.CDE
{
	partial class Asite
	{
		public partial class Workspace
		{
			private string _id;
			private string _name;

			private Workspace() { }

			// the id as the XML list gives it, else the JSON id
			public string Id => _id ?? id.ToString();

			public string Name => _name ?? label;

			// a node missing Workspace_Id or Workspace_Name throws (see AnswerWorkspaces)
			public static Workspace FromNode(XmlNode node)
			{
				return new Workspace()
				{
					_id = node["Workspace_Id"].InnerText,
					_name = node["Workspace_Name"].InnerText,
				};
			}
		}

		// Posts an answer on the main thread, or runs it at once on the calling thread.
		private static class Active
		{
			public static void Add(System.Action action, bool toMainThread)
			{
				if (toMainThread)
					vim.MainThreadActions.Add(action);
				else
					action();
			}
		}
	}
}
