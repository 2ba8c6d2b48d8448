using PellaTia;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using System;

namespace Evvirel
{
	/// <summary>
	/// Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
	/// class. DO NOT create instances of this class yourself. It is the
	/// responsibility of Rhino to create an instance of this class.
	/// </summary>
	public class EvvirelExport5 : Rhino.PlugIns.PlugIn
	{
		private RhinoToBeldelin rhinoToEvvirel;

		public EvvirelExport5()
		{
			// Rhino creates this object itself, so the constructor records it as the single
			// plug-in instance.
			Instance = this;
		}

		///<summary>Gets the only instance of the EvvirelExport5 plug-in.</summary>
		public static EvvirelExport5 Instance
		{
			get; private set;
		}

		protected override LoadReturnCode OnLoad(ref string errorMessage)
		{
			Type panelType = typeof(BeldelinPanelHost);
			// The panel is registered before the service starts so it is ready when the plug-in
			// loads.
			Panels.RegisterPanel(this, panelType, PellaTia.Resources.ProductName, RhinoEvvirelExport5.ResourceRev.evvirel);
			rhinoToEvvirel = new RhinoToBeldelin();
			rhinoToEvvirel.DoEvvirelPluginStartup();

			// Unsubscribed in OnShutdown only when startup created rhinoToEvvirel, which OnLoad
			// always does.
			RhinoDoc.BeginOpenDocument += OnBeginOpenDocumentEvent;
			return Rhino.PlugIns.LoadReturnCode.Success;
		}

		protected override void OnShutdown()
		{
			if (rhinoToEvvirel != null)
			{
				rhinoToEvvirel.Unloading();

				RhinoDoc.BeginOpenDocument -= OnBeginOpenDocumentEvent;
			}
		}

		protected void OnBeginOpenDocumentEvent(object sender, DocumentOpenEventArgs args)
		{
			// Only the path is recorded here, before the document has finished opening.
			vimexpProject.m_file_opened = args.FileName;
		}
	}
}
