/*
 * Turns a native object id into a managed ObjectId by copying its leading 64-bit value.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ProcessPower.AcPp3dObjectsUtils;

public class Runtime
{
	public unsafe static ObjectId AcDbObjectIdToObjectId(AcDbObjectId* objId)
	{
		return new ObjectId(new IntPtr(*(long*)objId));
	}
}
