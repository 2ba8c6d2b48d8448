// Written from its one caller, RevisionControl.CallbacksIfcExportStats's ExportToIFC, which launches the exporter helper
// from the folder of the running process's CPU architecture. No file of the tree declares it.
using System;
using System.IO;

namespace vim
{
	public static class CpuArchitectureProcessDetector
	{
		/// <summary>The app folder's "x64" or "x86" subfolder, after the bitness of this process.</summary>
		public static string CurrentArchFolder =>
			Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitProcess ? "x64" : "x86");
	}
}
