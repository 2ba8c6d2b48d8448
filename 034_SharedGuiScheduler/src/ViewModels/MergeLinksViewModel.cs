/*
 * Builds the rows of a merge dialog that pairs each unmatched CAD model group with either an
 * unmatched linked group or the NewItem entry. Create works out which CAD groups and link groups
 * are still free. It gives them display names that stay distinct when short names clash, and it
 * hands every row the same choice list, headed by NewItem. Each row writes its choice into its
 * IMergeCadItem, and the view model listens to every row so that a linked group stays chosen by at
 * most one row.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using vim;
using ralveto;
using SharedGui.Extensions;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels
{
    public class MergeLinksViewModel
    {
        public ObservableCollection<UiMergeItem> MergeItems { get; set; }
        
        public bool BackAllowed { get; init; }

        public static MergeLinksViewModel Create(IReadOnlyList<EvvirelLinkItem.Group> evvirelLinks,
                                                 IReadOnlyList<CadGroup2EvvirelGroupItem> cadToEvvirelMap)
        {
            var uiNodes = GetMergeItems(evvirelLinks, cadToEvvirelMap);
            return new MergeLinksViewModel(uiNodes);
        }

        public MergeLinksViewModel(IReadOnlyList<UiMergeItem> mergeItems)
        {
            MergeItems = new ObservableCollection<UiMergeItem>(mergeItems);

            foreach (var item in mergeItems)
            {
                item.OnSelectionChanged += OnMergeItemSelectionChanged;
            }
        }

        private static IReadOnlyList<UiMergeItem> GetMergeItems(IReadOnlyList<EvvirelLinkItem.Group> evvirelLinks,
                                                                IReadOnlyList<CadGroup2EvvirelGroupItem> cadToEvvirelMap)
        {
            // CAD groups whose map entry has no linked group yet become the rows on offer.
            var vacantCadGroups = cadToEvvirelMap
                 .Where(cad2Rev => cad2Rev.evvirelGroup == null)
                 .ToList();

            // Link groups that are not the target of any map entry become the choices; the whole
            // map is scanned for each link group.
            var vacantEvvirelItems = evvirelLinks
                 .Where(item => cadToEvvirelMap.All(cad2Rev => cad2Rev.evvirelGroup != item))
                 .ToList();

            // A name shared by two or more free link groups is replaced by the path of that
            // group's first element. For example, two free groups both named Level 1 would each
            // display their own path.
            var duplicatedEvvirelNameSet = new HashSet<string>(vacantEvvirelItems
                                                                  .GroupBy(item => item.Name)
                                                                  .Where(grp => grp.Count() > 1)
                                                                  .Select(grp => grp.Key));

            var evvirelItems = new List<UiEvvirelItem>
            {
                UiEvvirelItem.NewItem
            };

            evvirelItems.AddRange(vacantEvvirelItems.Select(item => new UiEvvirelItem
            {
                DisplayName = duplicatedEvvirelNameSet.Contains(item.Name)
                                  ? item.First().Path.ToPathString()
                                  : item.Name,
                Value = item
            }));

            var uiCadItems = new List<UiMergeItem>();

            // CAD rows follow the same rule: a short name used by more than one free CAD group
            // falls back to CadModelPathName.
            var duplicatedCadNameSet = new HashSet<string>(vacantCadGroups
                                                              .GroupBy(item => item.CadModelShortName)
                                                              .Where(grp => grp.Count() > 1)
                                                              .Select(grp => grp.Key));

            foreach (var cadItem in vacantCadGroups)
            {
                var displayName = cadItem.CadModelShortName;
                if (duplicatedCadNameSet.Contains(displayName))
                {
                    displayName = cadItem.CadModelPathName;
                }

                var tooltip = cadItem.GetUiTooltip();
                // Every row references the single evvirelItems list built above.
                var uiCadItem = new UiMergeItem
                {
                    CadModelName = displayName,
                    Tooltip = tooltip,
                    MergeCadItem = cadItem,
                    EvvirelItems = evvirelItems
                };

                uiCadItems.Add(uiCadItem);
            }

            return uiCadItems;
        }

        /// <summary>
        /// Keeps each linked group selected in at most one row. When a row picks a real item,
        /// another row already holding it is reset to NewItem. That reset re-runs the other row's
        /// setter, which clears its CAD mapping without raising a further event. NewItem may be
        /// held by any number of rows.
        /// </summary>
        private void OnMergeItemSelectionChanged(UiMergeItem uiitem, UiEvvirelItem selectedEvvirelItem)
        {
            if (selectedEvvirelItem == UiEvvirelItem.NewItem)
            {
                return;
            }

            // FirstOrDefault is enough because the rule above leaves at most one other holder.
            var previouslySelected = MergeItems.FirstOrDefault(item => item != uiitem && item.SelectedEvvirelItem == selectedEvvirelItem);
            if (previouslySelected != null)
            {
                previouslySelected.SelectedEvvirelItem = UiEvvirelItem.NewItem;
            }
        }

        public class UiEvvirelItem
        {
            /// <summary>
            /// A shared entry that rows compare by reference; its null Value is what
            /// SetMappedEvvirelItem receives when a row is set back to it.
            /// </summary>
            public static readonly UiEvvirelItem NewItem = new()
            {
                DisplayName = PellaTia.Resources.Scheduler_MergeModelsDialog_AddAsNew,
                Value = null
            };

            public string DisplayName { get; init; }

            public IMergeEvvirelItem Value { get; init; }
        }

        public delegate void EvvirelItemSelectionChangedDelegate(UiMergeItem mergeItem, UiEvvirelItem evvirelItem);

        public class UiMergeItem : BaseViewModel
        {
            /// <summary>
            /// Rows start on NewItem without calling SetMappedEvvirelItem.
            /// </summary>
            private UiEvvirelItem _selectedEvvirelItem = UiEvvirelItem.NewItem;

            public string CadModelName { get; init; }

            public string Tooltip { get; init; }

            public IMergeCadItem MergeCadItem { get; init; }

            public IReadOnlyList<UiEvvirelItem> EvvirelItems { get; init; }

            public UiEvvirelItem SelectedEvvirelItem
            {
                get
                {
                    return _selectedEvvirelItem;
                }

                set
                {
                    // Re-selecting the current item is ignored, so neither the mapping call nor
                    // the event happens.
                    if (_selectedEvvirelItem == value)
                    {
                        return;
                    }

                    // The value must not be null. The mapping is written and listeners are
                    // notified before the field changes, so a listener reading this row still sees
                    // the old selection.
                    MergeCadItem.SetMappedEvvirelItem(value.Value);
                    if (value != UiEvvirelItem.NewItem)
                    {
                        OnSelectionChanged?.Invoke(this, value);
                    }

                    SetField(ref _selectedEvvirelItem, value);
                }
            }

            public event EvvirelItemSelectionChangedDelegate OnSelectionChanged;
        }
    }
}
