/*
 * Builds SortingOptionsPicker instances from a header prefab, a tumbler prefab, an element prefab
 * and a padding value supplied at construction. Create makes a header presenter and a two-option
 * tumbler that maps ascending to true and descending to false. It also makes one
 * SortingTypePresenter per entry of the fixed sortingTypes list, ordered by caption. Dispose sets
 * the prefab fields to null, so a Create after it would hand null prefabs to the presenters.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;
using UserText = aux.UserText;

namespace issue.sorting
{
    public abstract class SortingOptionsPickerFactoryBase<TUMBLER, ELEMENT> : ISortingOptionsPickerFactory, IDisposable where TUMBLER : class, ITumblerPrefab where ELEMENT : class, ISortingTypeView
    {
        private SortingOptionsPickerHeader6 headerPrefab;
        private TUMBLER tumblerPrefab;
        private ELEMENT elementPrefab;
        private float itemsPadding;

        public SortingOptionsPickerFactoryBase(SortingOptionsPickerHeader6 headerPrefab, TUMBLER tumblerPrefab, ELEMENT elementPrefab, float itemsPadding)
        {
            this.headerPrefab = headerPrefab;
            this.tumblerPrefab = tumblerPrefab;
            this.elementPrefab = elementPrefab;
            this.itemsPadding = itemsPadding;
        }
        public SortingOptionsPicker Create()
        {
            var header = new SortingOptionsPickerHeaderPresenter<SortingOptionsPickerHeader6>(headerPrefab);

            TumblerPresenter<bool> tumbler = CreateTumblerPresenter();

            List<SortingTypePresenter> items = CreateSortingTypePresenters();

            return new SortingOptionsPicker(header, tumbler, items, itemsPadding);
        }

        private TumblerPresenter<bool> CreateTumblerPresenter()
        {
            // The tumbler values match SortingOption.isAscending: true for ascending and false for
            // descending.
            var firstItem = new TumblerRefreshData<bool>
            {
                localizableCaption = aux.UserText.AscendingSortKey,
                value = true
            };
            var secondItem = new TumblerRefreshData<bool>
            {
                localizableCaption = aux.UserText.DescendingSortKey,
                value = false
            };
            var tumbler = new TumblerPresenter<bool>(tumblerPrefab, new List<TumblerRefreshData<bool>>
            {
                firstItem,
                secondItem
            });
            return tumbler;
        }

        private List<SortingTypePresenter> CreateSortingTypePresenters()
        {
            var items = new List<SortingTypePresenter>();
            foreach (var sortingType in sortingTypes)
            {
                // Each item's height is taken from the element prefab's Height.
                var presenter = new SortingTypePresenter(sortingType, elementPrefab, elementPrefab.Height);
                items.Add(presenter);
            }
            // Captions are localized by the time this runs, because SortingTypePresenter fills
            // Caption in its constructor; SortingOptionsPicker.RefreshLocale sorts again after a
            // language change.
            items.Sort((p1, p2) => p1.Caption.CompareTo(p2.Caption));
            return items;
        }

        /// <summary>
        /// Only clears this factory's prefab fields.
        /// </summary>
        public void Dispose()
        {
            headerPrefab = null;
            tumblerPrefab = null;
            elementPrefab = null;
        }

        /// <summary>
        /// SortingType.Unread is not listed, so it cannot be picked as a key here; unread ordering
        /// is kept as the separate unreadFirst flag.
        /// </summary>
        private static readonly IReadOnlyList<SortingType> sortingTypes = new List<SortingType>
        {
            SortingType.CreationDate,
            SortingType.Priority,
            SortingType.Status,
            SortingType.Deadline,
            SortingType.Assignee,
            SortingType.LastCommentDate,
            SortingType.LastUpdateDate,
            SortingType.ClashCount,
            SortingType.Title
        };
    }
}
