/*
 * Typed collection of NozzleSubPart wrappers; the base stores the array, and the indexer casts
 * entries back.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class NozzleSubPartCollection : PnP3dCollection
{
	protected internal NozzleSubPartCollection(NozzleSubPart[] arrNozzleSubParts)
		: base((DisposableWrapper[])arrNozzleSubParts)
	{
	}

	private void DisposeManagedResources()
	{
	}

	public new NozzleSubPart this[int iIndex]
	{
		get
		{
			// Only 0 to Length - 1 is accepted; for an empty collection, every index throws
			// IndexOutOfRangeException.
			if (iIndex >= 0 && iIndex < m_arrPnP3dObjs.Length)
			{
				return (NozzleSubPart)m_arrPnP3dObjs[iIndex];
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
