/*
 * Binds one data item to a pooled view and loads extra per-item data in the background while a
 * view exists. Create spawns the view from ElementsPool, subscribes to it and starts a load if the
 * extra data is not current. Release returns the view to the pool, cancels any load and schedules
 * ResetExtraData after a delay; a new Create before then cancels that reset. Setting Data while a
 * view exists restarts the load. extraDataCancelationSource is null when no load is running, and
 * subclasses supply the requests, the reset and the drawing.
 */
using aux;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ui6;
using ralveto.Utility;
using System;

namespace Evvirel
{
	public abstract class GalleryItemPresenterBase<TData, TView> : IGalleryItemPresenter<TData>
		where TView : Component, IGalleryItemView
	{
		/// <summary>
		/// Both sizes come from the prefab, not the spawned view, so they are available before
		/// Create and after Release.
		/// </summary>
		public float width => Prefab.width;
		public float height => Prefab.height;
		public abstract string Caption { get; }

		public event Action OnClicked;

		private TData _data;
		protected TView view;

		public bool isFiltered { get; set; }
		public bool IsViewExist => view != null;
		public TData Data
		{
			get => _data;
			set
			{
				_data = value;
				// The constructor assigns Data while view is still null, so constructing a
				// presenter never starts a request.
				if (IsViewExist)
				{
					RequestExtraDataAndRefreshViewAsync().HandleExceptions();
				}
			}
		}

		private readonly TView Prefab;
		protected CancellationTokenSource extraDataCancelationSource;

		private CancellationTokenSource resetExtraDataWithDelayCancelationSource;

		protected GalleryItemPresenterBase(TData data, TView prefab)
		{
			this.Prefab = prefab;
			Data = data;
		}

		public virtual void Dispose()
		{
			Release();
			OnClicked = null;
			CancelExtraDataRequests();
			CancelResetExtraDataWithDelayRequest();
		}

		/// <summary>
		/// True when no load is in flight, because each load releases its source when it ends;
		/// subclasses add their own conditions.
		/// </summary>
		protected virtual bool IsExtraDataActualized => extraDataCancelationSource == null;

		private async Task RequestExtraDataAndRefreshViewAsync()
		{
			// Cancels any earlier load and any pending delayed reset before creating a new source,
			// so only the latest call's requests keep running.
			CancelExtraDataRequests();
			CancelResetExtraDataWithDelayRequest();
			InitializeExtraDataRequests();
			// Kept locally so the finally block can tell whether a later call has replaced the
			// source.
			var source = extraDataCancelationSource;

			RefreshView();

			try
			{
				// The optional 5,000 ms wait uses the load's token, so cancelling the load also
				// cuts the wait short.
				if (PlatformHelperShared.AreExtraDelaysAllowed)
					await Task.Delay(5_000, extraDataCancelationSource.Token);
				await Task.WhenAll(GetExtraDataRequests());
			}
			catch (TaskCanceledException)
			{
				// A cancelled load is not an error; the finally block still releases the source
				// if it is still this load's, and redraws.
				return;
			}
			finally
			{
				// Releases only the source this call created. For example, if Data is set twice in
				// quick succession, the first load is cancelled and its finally sees the second
				// load's source, so it leaves that source alone.
				if (extraDataCancelationSource == source)
					ReleaseExtraDataRequests();
				RefreshView();
			}
		}

		protected bool IsResetExtraDataRequested => resetExtraDataWithDelayCancelationSource?.IsCancellationRequested == false;
		private void CancelResetExtraDataWithDelayRequest()
		{
			resetExtraDataWithDelayCancelationSource?.Cancel();
			ReleaseResetWithDelayRequest();
		}

		private void ReleaseResetWithDelayRequest()
		{
			resetExtraDataWithDelayCancelationSource?.Dispose();
			resetExtraDataWithDelayCancelationSource = null;
		}

		private async Task ResetExtraDataWithDelayAsync(int millisecondsDelay)
		{
			// Only one delayed reset is pending at a time, and a second call while one is pending
			// does not extend it.
			if (resetExtraDataWithDelayCancelationSource != null)
				return;
			try
			{
				// Linked to the application token, so application cancellation also cancels the
				// wait.
				resetExtraDataWithDelayCancelationSource = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None, ProjectHelperShared.ApplicationCancellationToken);
				await Task.Delay(millisecondsDelay, resetExtraDataWithDelayCancelationSource.Token);
				if (resetExtraDataWithDelayCancelationSource?.IsCancellationRequested == false)
					ResetExtraData();
			}
			catch (TaskCanceledException)
			{
				return;
			}
			finally
			{
				ReleaseResetWithDelayRequest();
			}
		}

		protected abstract void ResetExtraData();

		protected virtual void InitializeExtraDataRequests()
		{
			extraDataCancelationSource = InitializeExtraDataRequest(ProjectHelperShared.ApplicationCancellationToken);
		}

		protected static CancellationTokenSource InitializeExtraDataRequest(CancellationToken token)
		{
			return CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None, token);
		}

		protected virtual void CancelExtraDataRequests()
		{
			extraDataCancelationSource?.Cancel();
			ReleaseExtraDataRequests();
		}

		protected virtual void ReleaseExtraDataRequests()
		{
			extraDataCancelationSource?.Dispose();
			extraDataCancelationSource = null;
		}

		protected abstract IList<Task> GetExtraDataRequests();

		public void Create(Transform parent)
		{
			if (!IsViewExist)
			{
				view = ElementsPool.Spawn(Prefab, parent);
				InitializeView(view);
			}
			RefreshView();
		}

		protected virtual void InitializeView(TView view)
		{
			SubscribeToView(view);
			// A view created while the data is still current keeps that data and cancels the
			// pending reset; otherwise a new load starts.
			if (!IsExtraDataActualized)
				RequestExtraDataAndRefreshViewAsync().HandleExceptions();
			else
				CancelResetExtraDataWithDelayRequest();
		}

		public abstract void RefreshView();

		public virtual void Release()
		{
			if (!IsViewExist)
				return;

			CancelExtraDataRequests();
			// Schedules the reset after 10,000 ms, so a view recreated within that time reuses the
			// data already loaded.
			ResetExtraDataWithDelayAsync(10_000).HandleExceptions();

			view.Release();
			ElementsPool.Release(view);
			// Clearing view makes IsViewExist false, so later Data assignments do not start loads
			// until the next Create.
			view = default;
		}

		public void SetPosition(float x, float y)
		{
			if (!IsViewExist)
				return;
			// Y is negated: a y of 120 becomes an anchored y of -120.
			view.SetPosition(x, -y);
		}

		protected virtual void SubscribeToView(TView view)
		{
			view.OnClicked += OnClickedHandler;
		}

		protected virtual void OnClickedHandler()
		{
			OnClicked?.Invoke();
		}
	}
}
