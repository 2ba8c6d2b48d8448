/*
 * Turns per-fragment and per-object callbacks into increments on a progress sink. Fragments get
 * 30% and objects get 65% (1 − 0.05 − 0.30) of a total, which is then scaled by
 * progressSceneFactor. SetFragmentsCount and SetObjectsCount must run first to set the per-item
 * step. Each later callback spends one of the remaining count, so calls beyond that count report
 * nothing. A cancel request from the sink cancels an internal token, which IsCanceled reads.
 */
using System.Threading;

namespace ralveto.Utility {
	public class ProgressWrapper
	{
		private const double SceneStartProgressTotalFraction = 0.05d;
		private const double MeshProgressTotalFraction = 0.30d;
		private const double ObjectProgressTotalFraction = 1d - SceneStartProgressTotalFraction - MeshProgressTotalFraction;

		public bool IsCanceled() => _cts.Token.IsCancellationRequested;
		
		private readonly double _progressSceneFactor;
		private int _objectsCount;
		private int _fragmentsCount;
		private double _progressFragmentsFactor;
		private double _progressObjectFactor;
		private readonly ProgressAsyncInterface _progress;
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();

		public ProgressWrapper(double progressSceneFactor, ProgressAsyncInterface progress)
		{
			_progress = progress;
			_progressSceneFactor = progressSceneFactor;

			if (progress == null) 
				return;
			
			progress.AddCancelRequestListener(() => _cts.Cancel());
		}
		
		public void AddCancelRequestListener(System.Action listener) => _progress?.AddCancelRequestListener(listener);

		public void SetObjectsCount(int count)
		{
			_objectsCount = count;
			// With 130 objects the step is 0.65/130 = 0.005, and with a scene factor of 0.5 each
			// OnObject adds 0.0025. A count of 0 gives an infinite step, but the count check then
			// blocks every report.
			_progressObjectFactor = ObjectProgressTotalFraction / count;
		}

		public void SetFragmentsCount(int count)
		{
			_fragmentsCount = count;
			_progressFragmentsFactor = MeshProgressTotalFraction / count;
		}

		public void OnFragment()
		{
			try
			{
				if (_progress != null 
				    && _fragmentsCount > 0)
				{
					_fragmentsCount--;
					_progress.inc((float)(_progressFragmentsFactor * _progressSceneFactor), "Fragment parsed");	
				}
			}
			catch (System.Exception e)
			{
				amazon.lib.Log.WriteException("Failed to add mesh data", e);
			}
		}

		public void OnObject()
		{
			try
			{
				if(_progress != null 
				   && _objectsCount > 0)
				{
					_objectsCount--;
					_progress.inc((float)(_progressObjectFactor * _progressSceneFactor), "Object parsed");
				}
			}
			catch (System.Exception e)
			{
				amazon.lib.Log.WriteException("Failed to create object", e);
			}
		}
	}
}
