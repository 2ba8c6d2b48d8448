/*
 * Loads a Faro project into a scene as point cloud nodes. A native call returns the scan count, a
 * text message and a pointer to an array of Scan records, which are read in sequence while their
 * point counts are summed. Each scan becomes a node under one point cloud category, placed by an
 * axis-angle rotation and an origin. Its points are stored as meshes fetched chunk by chunk with a
 * chunk index that keeps counting across scans. Progress runs from 0.1 to 1.0 by points stored.
 * Cancellation returns UserCancel, and exceptions become the returned result.
 */
using amazon.lib;
using PellaTia;
using System;
using System.Runtime.InteropServices;
using System.Text;
using ralveto;
using vim;
using vim.Vimexp2;
using vimexp;

namespace MellaLor
{
	public class ImportFaro
	{
		/*
		 * FARO SDK Error Codes
		*/
		private enum FaroResults
		{
			Ok = 0,
			Busy = 1,
			Timeout = 2,
			NotConnected = 3,
			Failed = 4,
			NoWorkspace = 11,
			NoScan = 13,
			CannotOpenForReading = 14,
			CannotOpenForWritting = 15,
			CannotFindScanFile = 16,
			CannotFindScanData = 17,
			UnknownScanVersion = 21,
			UnknownKey = 22,
			OutOfMemory = 26,
			DataMissing = 27,
			ScanStillActive = 81,
			ScannerOperationFailure = 83,
			OutOfBoundary = 94,
			ScannerBusy = 116,
			NotFound = 169,
		}

		/// <summary>
		/// Read straight from native memory, so field order and types must match the native record;
		/// the private cbSize also counts in the size used to step the pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct Scan
		{
			public long numPoints;
			public double x;
			public double y;
			public double z;
			public double rx;
			public double ry;
			public double rz;
			public double ra;
			int cbSize;
		}

		internal static ResultInfo loadFaroProj(string file_path, Scene scene, Evvirel.ProgressBar pb)
		{
			ResultInfo res = ResultInfo.Ok;

			int numScans = 0;
			ulong numPointsTotal = 0;
			var scans = null as Scan[];

			try
			{
				Log.Write("loading model...");
				pb.Step(0.02f, "loading model...");

				IntPtr pScansInfo;
				StringBuilder info = new StringBuilder(256);
				numScans = UnsafeNativeMethods.getProjectInfo(file_path, out pScansInfo, info, info.Capacity + 1);
				// A negative count signals failure, and the buffer then holds the native message.
				if (numScans < 0)
				{
					const string info_pattern = "Failed to load file, res = ";
					string infoline = info.ToString();
					int pos = infoline.IndexOf(info_pattern);
					// Needs text before the pattern and an integer after it; for example, "...
					// Failed to load file, res = 11" parses to 11, NoWorkspace, and gets the
					// dedicated message.
					if (pos > 0 && int.TryParse(infoline.Substring(pos + info_pattern.Length), out var value) && value == (int)FaroResults.NoWorkspace)
					{
						Log.Write($"getProjectInfo : '{infoline}'");
						return new ResultInfo(
							Result.IOError,
							"Scene was created with new version of Faro and not supported by this version of Evvirel." +
								Environment.NewLine +
								Environment.NewLine +
								Resources.PleaseContactService) { info = "" };
					}

					return new ResultInfo(Result.IOError, $"getProjectInfo failed : " + infoline);
				}
				Log.Write($"getProjectInfo : '{info.ToString()}'");

				scans = new Scan[numScans];
				for (int i = 0; i < numScans; i++)
				{
					var s = Marshal.PtrToStructure(pScansInfo, typeof(Scan));
					scans[i] = (Scan)s;
					// Steps by one marshalled record size per scan.
					pScansInfo += Marshal.SizeOf(typeof(Scan));
					numPointsTotal += (ulong)scans[i].numPoints;
				}

				// Checked after the loop; with zero scans the loop above does nothing.
				if (numScans == 0)
				{
					return new ResultInfo(Result.Canceled, "no scans");
				}

				Log.Write("num_scans : " + numScans.ToString());

				scene.ParseMatLib("empty");
				vMaterialLinker matLinker = new vMaterialLinker();

				ulong numPointsDone = 0;
				int chunkIndex = 0;

				String categoryName = Resources.PointCloudCategory;
				ElementInfo a_info = new ElementInfo(ElementInfo.Flags.None);

				// The category is opened once and every scan node is pushed under it.
				scene.StartCategory(categoryName, 0, out a_info.nodes_category.id);
				a_info.nodes_category.needSave = true;
				for (int nScan = 0; nScan < numScans; nScan++)
				{
					var scanInfo = scans[nScan];
					scene.StartNode("Scan" + nScan, "", null, out a_info.entityId);
					a_info.PushNode(a_info.nodes_category);

					NodeData nodeData = new NodeData();
					nodeData.transform = Transform_d.FromAxisAngle(
						scanInfo.rx, scanInfo.ry, scanInfo.rz, scanInfo.ra);
					nodeData.transform.Orig = new Vector3d(scanInfo.x, scanInfo.y, scanInfo.z);

					ulong numPullPoints = (ulong)scanInfo.numPoints;
					ulong numPointsInChunk = 0;
					// Each pass stores the next global chunk and counts up to 64000 points; for
					// example, 150000 points give 64000, 64000 and 22000, and the next scan starts
					// at chunk index 3.
					while (numPointsInChunk < numPullPoints)
					{
						const ulong maxPointsInChunk = 64000;

						//скопируем кусок облака в меш
						Mesh m = ImportRCP.createPointMesh(file_path, chunkIndex, MeshDesc.PointCloudSource.Faro);

						scene.StoreMesh(m, matLinker, ref nodeData);

						ulong pointsThisChunk = Math.Min(maxPointsInChunk, numPullPoints - numPointsInChunk);
						numPointsDone += pointsThisChunk;
						numPointsInChunk += pointsThisChunk;

						chunkIndex++;

						// Progress is 0.1 + 0.9 * done/total, so 32000 of 64000 points gives 0.55;
						// a true return from Step ends this scan's loop.
						if (pb.Step(0.1f + 0.9f * (float)numPointsDone / (float)numPointsTotal, "creating objects"))
							break;
					}
					scene.DoneNode(a_info, nodeData);
					// Counts only the points iterated, which is fewer than the scan's total when
					// the loop ended early.
					scene.stats.geom.points += numPointsInChunk;

					if (pb.isCanceled)
					{
						return new ResultInfo(Result.UserCancel);
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("loadLSProj", ex);
				res = ResultInfo.FromException(ex, "");
			}

			return res;
		}
	}
}
