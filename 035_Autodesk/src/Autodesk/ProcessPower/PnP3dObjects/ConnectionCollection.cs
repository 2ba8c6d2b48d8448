/*
 * Typed collection of Connection wrappers; the constructor hands the array to the base, and the
 * indexer casts entries back to Connection.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class ConnectionCollection : PnP3dCollection
{
	protected internal ConnectionCollection(Connection[] arrConnections)
		: base((DisposableWrapper[])arrConnections)
	{
	}

	private void DisposeManagedResources()
	{
	}

	public new Connection this[int iIndex]
	{
		get
		{
			// Valid indexes run from 0 to Length - 1; with three items, index 3 or -1 throws
			// IndexOutOfRangeException.
			if (iIndex >= 0 && iIndex < m_arrPnP3dObjs.Length)
			{
				return (Connection)m_arrPnP3dObjs[iIndex];
			}
			throw new IndexOutOfRangeException();
		}
	}

	protected override void Dispose(bool A_0)
	{
		if (A_0)
		{
			try
			{
				DisposeManagedResources();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			base.Dispose(false);
		}
	}
}
