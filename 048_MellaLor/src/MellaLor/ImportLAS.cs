/*
 * Reads a LAS file through a native call that gives the cloud's center, its box half-extents and
 * its point count. GetSceneCenter returns only the center. Load stores chunk 0 as a single point
 * cloud node translated to that center, unions the box into the scene and records the point count.
 */
using amazon.lib;
using PellaTia;
using System;
using vim;
using vim.Vimexp2;
using vimexp;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;

namespace MellaLor
{
    internal class ImportLAS
    {
		/// <summary>
		/// A nonzero native result returns false with a default vector; only the center is passed
		/// back.
		/// </summary>
		internal static bool GetSceneCenter(string path, out Vector3d vCenter)
		{
			double[] cps = new double[3];
			double[] bbMax = new double[3];
			ulong[] numPointsReadTotal = new ulong[1];

			int res = NativeMethods.getLASProjectInfo(path, cps, bbMax, numPointsReadTotal);
			if (res != 0)
			{
				vCenter = default(Vector3d);
				return false;
			}

			vCenter = new Vector3d(cps[0], cps[1], cps[2]);
			return true;
		}

		internal static ResultInfo Load(string path, Scene scene, Evvirel.ProgressBar pb)
		{
			try
			{
				scene.ParseMatLib("empty");
				vMaterialLinker matLinker = new vMaterialLinker();

				double[] cps = new double[3];
				double[] bbHalfSize = new double[3];
				ulong[] numPointsReadTotal = new ulong[1];

				int res = NativeMethods.getLASProjectInfo(path, cps, bbHalfSize, numPointsReadTotal);
				if (res != 0)
				{
					return new ResultInfo(Result.IOError, $"getProjectInfo failed");
				}
				// A file with no points returns Canceled rather than an empty node.
				if (numPointsReadTotal[0] == 0)
				{
					return new ResultInfo(Result.Canceled, $"no points at file");
				}

				var vCenter = new Vector3d(cps[0], cps[1], cps[2]);

				String categoryName = Resources.PointCloudCategory;
				ElementInfo a_info = new ElementInfo(ElementInfo.Flags.None);
				scene.StartPointCloud("Scan", out a_info.entityId);

				NodeData nodeData = new NodeData();
				nodeData.transform = Transform_d.CreateTranslation(vCenter.x, vCenter.y, vCenter.z);

				int currentChunk = 0;
				// Only chunk 0 is requested and stored for the whole file.
				Mesh m = ImportRCP.createPointMesh(path, currentChunk, MeshDesc.PointCloudSource.Las);
				scene.StoreMesh(m, matLinker, ref nodeData);
				currentChunk++;

				var box = new BoundingBoxXYZ();
				// The box is built from the center and half-extents; an invalid box is logged and
				// left out of the scene bounds.
				box.SetCenterExtent(new Vector3d(cps[0], cps[1], cps[2]), new Vector3d(bbHalfSize[0], bbHalfSize[1], bbHalfSize[2]));
				if (box.IsValid)
				{
					scene.bbox.Union(box);
				}
				else
				{
					Log.Write($"ignored box invalid: ({box})");
				}

				scene.DoneNode(a_info, nodeData);

				// Assigned from the header count, replacing any earlier value rather than adding
				// to it.
				scene.stats.geom.points = numPointsReadTotal[0];

				return ResultInfo.Ok;
			}
			catch (Exception ex)
			{
				Log.WriteError("LoadLAS", ex);
				return ResultInfo.FromException(ex, "LoadLAS");
			}
		}
	}
}
