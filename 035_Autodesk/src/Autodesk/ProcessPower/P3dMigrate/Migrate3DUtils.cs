/*
 * Hands a managed drawing database's native pointer to the native migration routine and returns
 * that routine's bool result, marshalled as one byte.
 */
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ProcessPower.P3dMigrate;

public class Migrate3DUtils
{
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool Migrate3DDwg(Database dwg)
	{
		return NativeModule.MigrateToCurrent3DPart((AcDbDatabase*)dwg.UnmanagedObject.ToPointer());
	}
}
