/*
 * Defines the project presenter contract and the date comparer, which orders presenters newest
 * first and breaks ties by caption.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using aux;
using JetBrains.Annotations;
using licenses;
using Localization;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using ralveto.Utility;
using System;
using System.Collections.Generic;

namespace Evvirel
{
	public interface IProjectGalleryItemPresenter : IGalleryItemPresenter<ProjectItem>
	{
		string DetailedInformation { get; }
		DateTime? LastSyncedOrUpdatedDate { get; }
		event Action OnCloudUploadClicked;
		event Action OnInfoClicked;
	}

	public sealed class ProjectGalleryItemDateComparer : IComparer<IProjectGalleryItemPresenter>
	{
		public static readonly ProjectGalleryItemDateComparer Instance = new ProjectGalleryItemDateComparer();

		public int Compare(IProjectGalleryItemPresenter x, IProjectGalleryItemPresenter y)
		{
			// A null presenter or a missing date counts as DateTime.MinValue, so such items sort
			// after dated ones.
			var dateX = x?.LastSyncedOrUpdatedDate ?? DateTime.MinValue;
			var dateY = y?.LastSyncedOrUpdatedDate ?? DateTime.MinValue;

			// The arguments are swapped to sort in descending order: if y is later than x, the
			// result is positive, which places x after y.
			var compareResult = dateY.CompareTo(dateX);
			if (compareResult != 0)
				return compareResult;

			return CaptionComparer.Instance.Compare(x, y);
		}
	}
}
