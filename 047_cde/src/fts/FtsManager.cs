/*
 * Keeps full-text search data in step with the open project and runs bulk indexing jobs. The
 * singleton subscribes to project events the first time it is accessed. A project change disposes
 * the current FtsWrapper, then builds and loads one for the new project, while closing a project
 * only disposes it. Bulk project indexing reports progress to a platform runner through an
 * iterator, and cached Box and SharePoint files are processed by a temporary wrapper.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using amazon.lib.CDE;
using async;
using aux;
using fts;
using Object = UnityEngine.Object;
using System.Linq;
using System.Threading.Tasks;

namespace fts
{
	/// <summary>
	/// Value is the last reported value times the coefficient: with 0.5, a report of 0.8 gives 0.4.
	/// </summary>
	public class SimpleProgress : IProgress<float>
	{
		private readonly float _coeff;

		public float Value { get; private set; }

		public SimpleProgress(float coeff) {
			_coeff = coeff;
		}

		public void Report(float value) {
			Value = value * _coeff;
		}
	}

	public class FtsManager
	{
		private static FtsManager _instance;
		public static FtsManager Instance {
			get { return _instance ?? ( _instance = new FtsManager() ); }
		}
		public FtsWrapper FtsWrapper { get; private set; }

		private FtsManager() {
			LoadedProject.OnProjectWasChanged += OnProjectChanged;
			LoadedProject.OnProjectWillUnloaded += OnProjectClose;
		}

		private async void OnProjectChanged( ralveto.Project prevProject, ralveto.Project openedProject ) {
			// The previous wrapper is disposed before the null check, so switching to no project
			// still releases it.
			Close();

			if ( openedProject == null )
				return;

			FtsWrapper = FtsWrapper.Create( openedProject, true );
			List<ralveto.Project.Sheet> sheets = openedProject.GetListSheets( true );
			await FtsWrapper.ProcessSheetsOnProjectLoadAsync( sheets );
		}

		private void OnProjectClose( ralveto.Project _1, bool _2 ) {
			Close();
		}

		private void Close() {
			FtsWrapper?.Dispose();
			FtsWrapper = null;
		}

		public static int GetCountOfSheetsWithoutFts( ralveto.Project project )
		{
			if ( project == null )
				return 0;

			var sheets = project.GetListSheets( true );
			// Counts the sheets for which IsSuitableSheetForIndexing returns true.
			return sheets.Count( FtsWrapper.IsSuitableSheetForIndexing );
		}

		public void GenerateFtsDataForAllEvvirelSheets( ralveto.Project project, int sheetsToIndexCount, Action onCompliteCallback)
		{
			if ( project == null )
			{
				throw new ArgumentNullException( nameof( project ) );
			}
			// Document actions stay asleep until the progress runner's completion callback wakes
			// them.
			project.DocumentActionsSleep();

			string msgScanning = string.Format( UserText.IndexingSheetsOperationProgress, sheetsToIndexCount );
			string btnTxt = string.Empty;

			// The iterator runs lazily, so generation starts only when the runner first advances
			// it. It yields progress until the task reports IsCompleted, which also covers faulted
			// or canceled tasks, and then invokes the callback.
			IEnumerable<float> fn() {
				var progress = new SimpleProgress( 1 );
				var task = FtsWrapper.GenerateMetasForSheetsInProject( project, progress );
				while ( !task.IsCompleted ) {
					yield return progress.Value;
				}

				onCompliteCallback?.Invoke();
			}

			SingletonShared<IPlatformSpecific>.Instance.RunProgress_GenerateFtsDataForAllEvvirelSheets( msgScanning, btnTxt, fn(), null, proc =>
			{
				project.DocumentActionsWakeup( false );
			}, false );
		}

		public async Task GenerateFtsDataForCachedBoxSheets( ralveto.Project project, IProgress<float> maoFtsUpdateProgress )
		{
			if ( project == null )
			{
				throw new ArgumentNullException( nameof( project ) );
			}

			IReadOnlyList<Box.File> boxSheets = Box.GetCachedMaoFilesSuitableForFts( project );
			IReadOnlyList<CDEBase.ICDEItem> cdeSheets = SharePoint.Instance.GetCachedMaoFilesSuitableForFts( project );
			var allCachedSheets = boxSheets.Concat( cdeSheets ).ToList();
			FtsWrapper ftsWrapper = FtsWrapper.Create( project, false );
			await ftsWrapper.ProcessCdeFilesAsync( project, allCachedSheets, maoFtsUpdateProgress );
			ftsWrapper.Dispose();

		}
	}
}
