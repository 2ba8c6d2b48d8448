/*
 * Holds a data-links manager, a drawing database and a line group id that callers can read and
 * change through LineGroupId. Dispose calls the virtual Dispose(true) and then suppresses
 * finalization.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.ProcessPower.PnP3dDataLinks;
using Autodesk.ProcessPower.DataObjects;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Autodesk.ProcessPower.PnP3dObjects
{
	public class PipingObjectAdder : IDisposable
	{
		int m_lineGroupId;

		DataLinksManager3d m_dlm;

		Database m_db;

		public PipingObjectAdder(DataLinksManager3d dlm, Database db)
		{
			m_dlm = dlm;
			m_db = db;
			// The id starts at -1 and keeps that value until LineGroupId is set.
			m_lineGroupId = -1;
		}

		private PipingObjectAdder()
		{
		}

		void Cleanup()
		{
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			// Suppressing finalization keeps the finalizer from running a second disposal pass.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		public int LineGroupId
		{
			get{ return m_lineGroupId; }
			set{ m_lineGroupId = value; }
		}
	}
}
