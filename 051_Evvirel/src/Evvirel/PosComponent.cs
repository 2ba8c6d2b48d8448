/*
 * Converts a Rhino transform to a vim Transform_d: matrix columns 0–2 become the basis vectors and
 * column 3 the origin, so translating by (5,0,0) gives Orig (5,0,0).
 */
using vim;
using vimexp = vim.Vimexp2;
using Rhino;
using Rhino.Geometry;

namespace Evvirel
{
	class PosComponent
	{
		public static vim.Transform_d GetVIM_Transform(Rhino.Geometry.Transform t)
		{
			vim.Transform_d vt = vim.Transform_d.CreateIdentity();

			vt.BasisX = new vim.Vector3d() { x = t.M00, y = t.M10, z = t.M20 };
			vt.BasisY = new vim.Vector3d() { x = t.M01, y = t.M11, z = t.M21 };
			vt.BasisZ = new vim.Vector3d() { x = t.M02, y = t.M12, z = t.M22 };
			vt.Orig = new vim.Vector3d() { x = t.M03, y = t.M13, z = t.M23 };

			return vt;
		}
	}

}
