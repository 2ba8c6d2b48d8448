/*
 * Holds the single current plant project in a static field and announces its life cycle through
 * four static events. Switching projects goes through SetCurrentProject(value, bCloseCurrent). It
 * records the path in the per-user registry, raises the to-be-closed event and optionally closes
 * the old project. It then swaps the field, which raises the modified event, and finally raises
 * the opened event. OnQuit runs only the closing half. Each Fire method catches exceptions thrown
 * by handlers, so a failing subscriber cannot abort a switch or a shutdown.
 */
using System;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.Common;
using RegUtils = Autodesk.ProcessPower.Common.RegUtils;
using Autodesk.AutoCAD.DatabaseServices;
using System.ComponentModel;
using Autodesk.ProcessPower.ProjectManager;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace Autodesk.ProcessPower.PlantInstance
{
	public class PlantApplication
	{
		/// <summary>
		/// The constructor is private because every member is static, so no instance is ever
		/// created.
		/// </summary>
		private PlantApplication()
		{
		}

		private static PlantProject s_currentProject;

		public static PlantProject CurrentProject { get { return s_currentProject; } }

		/// <summary>
		/// The order matters: the old project is announced before it is closed, and the field is
		/// swapped before Opened fires so handlers see the new project. When bCloseCurrent is
		/// false, the to-be-closed event still fires but the old project stays open. Passing the
		/// project that is already current skips closing but still raises Opened again.
		/// </summary>
		public static void SetCurrentProject(PlantProject value, bool bCloseCurrent)
		{
			if (value != null)
			{
				PlantApplication.WriteProjectPathToRegistry(value.FileName);
			}

			if (PlantApplication.s_currentProject != null && !object.ReferenceEquals(PlantApplication.s_currentProject, value))
			{
				PlantApplication.FireCurrentProjectToBeClosed();
			}

			if (bCloseCurrent && s_currentProject != null && !object.ReferenceEquals(PlantApplication.s_currentProject, value))
			{
				s_currentProject.Close();
				
				// Fire Post close event if there is any
				PlantApplication.FireCurrentProjectClosed();

				// If the current project is destroyed
				if (value == null)
				{
					// An empty path skips the per-process value but blanks the key's default
					// value, so no project is recorded as current.
					PlantApplication.WriteProjectPathToRegistry(string.Empty);
				}
			}
			PlantApplication.SetCurrentProject(value);
			using (new ProjectTimestampScope(s_currentProject))
			{
				if (PlantApplication.s_currentProject != null)
				{
					PlantApplication.FireCurrentProjectOpened();
				}
			}
		}

		public static void OnQuit()
		{
			if (PlantApplication.s_currentProject == null)
				return;

			PlantApplication.FireCurrentProjectToBeClosed();

			try
			{
				s_currentProject.Close();
			}
			catch (Exception ex)
			{
				PlantApplication.LogExceptionMessage(ex);
			}
			// The field is cleared directly rather than through SetCurrentProject, so quitting
			// raises no modified event.
			PlantApplication.s_currentProject = null;

			PlantApplication.FireCurrentProjectClosed();
		}
		#region Events

		public delegate void CurrentProjectToBeClosedEventHandler();
		public static event CurrentProjectToBeClosedEventHandler CurrentProjectToBeClosedEvent;

		public delegate void CurrentProjectClosedEventHandler();
		public static event CurrentProjectClosedEventHandler CurrentProjectClosedEvent;

		public delegate void CurrentProjectOpenedEventHandler();
		public static event CurrentProjectOpenedEventHandler CurrentProjectOpenedEvent;

		public delegate void CurrentProjectModifiedEventHandler();
		public static event CurrentProjectModifiedEventHandler CurrentProjectModifiedEvent;

		#endregion

		#region Public Application Event methods

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public static void SetCurrentProject(PlantProject value)
		{
			// The comparison is by reference, so setting the same instance again does nothing and
			// raises no modified event.
			if (object.ReferenceEquals(PlantApplication.s_currentProject, value))
			{
				return;
			}

			PlantApplication.s_currentProject = value;

			FireProjectModified();
		}

		public static void FireProjectModified()
		{
			// Returns early when nobody has subscribed. A handler that throws stops the remaining
			// subscribers in the invocation list, but the exception does not reach the caller.
			if (CurrentProjectModifiedEvent == null) return;

			try
			{
				CurrentProjectModifiedEvent();
			}
			catch (Exception ex)
			{
				LogExceptionMessage(ex);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public static void FireCurrentProjectToBeClosed()
		{
			if (CurrentProjectToBeClosedEvent == null) return;

			try
			{
				CurrentProjectToBeClosedEvent();
			}
			catch (Exception ex)
			{
				LogExceptionMessage(ex);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public static void FireCurrentProjectClosed()
		{
			if (CurrentProjectClosedEvent == null) return;

			try
			{
				CurrentProjectClosedEvent();
			}
			catch (Exception ex)
			{
				LogExceptionMessage(ex);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public static void FireCurrentProjectOpened()
		{
			if (CurrentProjectOpenedEvent == null) return;

			try
			{
				CurrentProjectOpenedEvent();
			}
			catch (Exception ex)
			{
				LogExceptionMessage(ex);
			}
		}

		#endregion

		#region Error Logging Support

		private static string BuildExceptionMessage(Exception ex)
		{
			StringBuilder exMsg = new StringBuilder();
			exMsg.Append(string.Format("CAUGHT EXCEPTION:\n{0}", ex.Message));
			exMsg.Append(string.Format("\nCAUGHT AT:\n{0}", ex.StackTrace));

			if (ex.InnerException != null)
			{
				Exception innerException = ex.InnerException;
				exMsg.Append(string.Format("\nINNER EXCEPTION:\n{0}", innerException.Message));
				exMsg.Append(string.Format("\nINNER AT:\n{0}", innerException.StackTrace));
			}

			return exMsg.ToString();
		}

		private static void LogExceptionMessage(Exception ex)
		{
		}


		#endregion

		private static void WriteProjectPathToRegistry(string projpath)
		{
			// Only write if the path is valid
			if (projpath == null)
				return;

			const string QUAD_CURRENT_PROJECT_BRANCH = "ProcessPower";
			string strPnPCurrentPrjBranch;
			string acadProcessID;

			// The process id becomes the value name, so several running instances each keep their
			// own current-project path under the same key.
			int id = System.Diagnostics.Process.GetCurrentProcess().Id;
			acadProcessID = (id).ToString();//get the process id
			strPnPCurrentPrjBranch = HostApplicationServices.Current.UserRegistryProductRootKey + "\\" + QUAD_CURRENT_PROJECT_BRANCH + "\\" +
				"CurrentProject";
			using (RegistryKey prjKey = Registry.CurrentUser.CreateSubKey(strPnPCurrentPrjBranch))
			{
				// Set the value
				if (!string.IsNullOrEmpty(projpath))
					prjKey.SetValue(acadProcessID, projpath);


				// Write the value of the key
				prjKey.SetValue(null, projpath);

				//clear obliviated keys
				System.Diagnostics.Process[] apps = System.Diagnostics.Process.GetProcessesByName("acad");
				// Removes stale entries: a value named 5678 is deleted unless some running process
				// named acad has id 5678. The unnamed default value appears as an empty name and
				// is kept.
				foreach (string valueName in prjKey.GetValueNames())
				{
					if (!string.IsNullOrEmpty(valueName))
					{
						bool IsOblivated = false;
						for (int iProcess = 0; iProcess < apps.Length; iProcess++)
						{
							if (apps[iProcess].Id.ToString() == valueName)
							{
								IsOblivated = true;
								break;
							}
						}
						if (!IsOblivated)
						{
							prjKey.DeleteValue(valueName);
						}
					}
				}
			}
		}

		public static Project ProjectPart(String sPartType)
		{
			// Returns null both when no project is current and when the current project has no
			// part of that type.
			if (s_currentProject == null) return null;
			if (s_currentProject.ProjectParts.Contains(sPartType))
			{
				return s_currentProject.ProjectParts[sPartType];
			}
			else
			{
				return null;
			}
		}
	}
}
