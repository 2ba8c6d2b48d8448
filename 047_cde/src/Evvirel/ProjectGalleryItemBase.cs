/*
 * Extends the project presenter with a cache-size lookup as part of the base extra-data load, and
 * builds a one-line description from the project's date and cache size. The cache-size token is
 * linked to the base load's token, so cancelling the load also cancels the lookup. A cache size of
 * -1 means unknown and makes the next view creation start a new load. When the size arrives,
 * DetailedInformation is rebuilt and the view is redrawn; the view's info and cloud-upload clicks
 * are forwarded as this presenter's own events.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using aux;
using JetBrains.Annotations;
using licenses;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static licenses.LicensesHelper;

namespace Evvirel
{
	public abstract class ProjectGalleryItemBase<TView> : GalleryItemPresenterBase<ProjectItem, TView>, IProjectGalleryItemPresenter
		where TView : ProjectGalleryItemBaseView
	{
		public override string Caption => Data?.Title;

		public event Action OnCloudUploadClicked;
		public event Action OnInfoClicked;
		private CancellationTokenSource cacheSizeCancelationSource;
		public DateTime? LastSyncedOrUpdatedDate => Data.GetProjectLastModificationDate();
		public string DetailedInformation { get; private set; }
		/// <summary>
		/// -1 marks a size that is not yet loaded or has been cleared by ResetExtraData.
		/// </summary>
		private long cacheSize = -1;

		private void FireOnCloudUploadClicked()
		{
			OnCloudUploadClicked?.Invoke();
		}

		private void FireOnInfoClicked()
		{
			OnInfoClicked?.Invoke();
		}

		protected ProjectGalleryItemBase([NotNull] ProjectItem data, TView prefab)
			: base(data, prefab)
		{
		}

		public override void Dispose()
		{
			base.Dispose();
			OnInfoClicked = null;
			OnCloudUploadClicked = null;
		}

		/// <summary>
		/// A view creation therefore reloads when a load is still in flight or the size is unknown.
		/// </summary>
		protected override bool IsExtraDataActualized => base.IsExtraDataActualized && cacheSize != -1;

		protected override void InitializeExtraDataRequests()
		{
			base.InitializeExtraDataRequests();
			// Must run after the base initialization, which creates the parent source that this
			// one links to.
			cacheSizeCancelationSource = InitializeExtraDataRequest(extraDataCancelationSource.Token);
		}

		protected override void ReleaseExtraDataRequests()
		{
			base.ReleaseExtraDataRequests();
			cacheSizeCancelationSource?.Dispose();
			cacheSizeCancelationSource = null;
		}

		protected override IList<Task> GetExtraDataRequests() => new List<Task>()
		{
			RequestCacheSizeAsync()
		};

		private async Task RequestCacheSizeAsync()
		{
			cacheSize = await Data.Reference.RequestCacheSizeAsync(cacheSizeCancelationSource.Token);
			// The lookup disposes its own source, so the later release in the base load finds null
			// here.
			cacheSizeCancelationSource?.Dispose();
			cacheSizeCancelationSource = null;

			UpdatePrecomputedData();
			RefreshView();
		}

		protected override void ResetExtraData()
		{
			cacheSize = -1;
		}

		protected virtual void UpdatePrecomputedData()
		{
			// In this class, DetailedInformation is rebuilt only after the cache size arrives.
			DetailedInformation = FormDetailedInformation();
		}

		protected override void SubscribeToView(TView view)
		{
			base.SubscribeToView(view);
			view.OnCloudUploadClicked += FireOnCloudUploadClicked;
			view.OnInfoClicked += FireOnInfoClicked;
		}

		private string FormDetailedInformation()
		{
			if (Data is null)
				return string.Empty;

			// The label depends on whether the project is a cloud project with a valid cache.
			var lastSyncedOrUpdatedTitle = Data.IsCloud && Data.IsValidCache
					? UserText.GetLocalizedString("Mobile.ProjectGallery.LastSyncedDate")
					: UserText.GetLocalizedString("Mobile.ProjectGallery.LastModificationDate");

			var builder = new SharedStringBuilder(out var messageBuilder);
			try
			{
				var lastSyncedDate = LastSyncedOrUpdatedDate;
				if (lastSyncedDate.HasValue)
					messageBuilder.AppendJoin(" ", lastSyncedOrUpdatedTitle, lastSyncedDate.Value.FormatShortDate(true));

				// A size of 0 or -1 adds no size part, leaving only the date text, or an empty
				// string when there is no date.
				if (cacheSize > 0)
				{
					messageBuilder.Append(" - ");
					messageBuilder.Append(cacheSize.size2string(1));
				}

				return messageBuilder.ToString();
			}
			finally
			{
				builder.Dispose();
			}
		}
	}
}
