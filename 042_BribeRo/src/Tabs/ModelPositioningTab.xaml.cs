/*
 * Shows a WPF tab where the user positions a model in one of two ways: by its own coordinates with
 * a chosen positioning type, or aligned to a node picked from the scene hierarchies of the given
 * cads. Show builds the node list, fills the positioning combo box, checks the starting radio
 * button and stores the callback. OK, Cancel and window close all go through ClearAndInvokeAnswer,
 * so the callback fires at most once per Show. The search box filters the stored links, so Show
 * must run before any text changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using vim;
using vim.SearchProto;
using BribeRo.Positioning;
using SharedGui.Scheduler.Helpers;
using BribeRo.Tabs.Overrides;
using Cad = ralveto.Project.Cad;

namespace BribeRo.Tabs
{
    /// <summary>
    /// Interaction logic for ModelPositioningTab.xaml
    /// </summary>
    public partial class ModelPositioningTab : UserControl
    {
        /// <summary>
        /// One list entry: a scene node's selection key plus its shown name. Equality needs both
        /// parts to match, which lets the search filter find the same entry again with IndexOf.
        /// </summary>
        public class LinkUI : IEquatable<LinkUI>
        {
            public SelectionStorageItemLIIL LIIL { get; set; }
            public string Name { get; set; }

            public bool Equals(LinkUI other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;
                return LIIL.Equals(other.LIIL) && Name == other.Name;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != this.GetType()) return false;
                return Equals((LinkUI)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // A null Name adds 0 to the hash, so such entries still hash consistently with
                    // Equals.
                    return (LIIL.GetHashCode()*397) ^ (Name != null ? Name.GetHashCode() : 0);
                }
            }

            public override string ToString()
            {
                return Name;
            }
        }

        private List<LinkUI> links;

        /// <summary>
        /// Set by Show and cleared as soon as it is invoked.
        /// </summary>
        internal AnswerDelegate Answer;

        public enum Mode
        {
            None,
            UseThisModelsCoordinates,
            AlignWithExistingModel,
        }

        public delegate void AnswerDelegate(Mode selectedMode, PositioningType positioning, SelectionStorageItemLIIL liil);

        public readonly struct ShowArgs
        {
            public readonly Mode mode;
            public readonly PositioningType positioningType;
            public readonly IEnumerable<PositioningUiItem> positioningItems;
            public readonly IEnumerable<Cad> cads;

            public ShowArgs(Mode mode,
                PositioningType positioningType,
                IEnumerable<PositioningUiItem> positioningItems,
                IEnumerable<Cad> cads
            )
            {
                this.mode = mode;
                this.positioningType = positioningType;
                this.positioningItems = positioningItems;
                this.cads = cads;
            }
        }

        /// <summary>
        /// Maps each LinkTab mode to the value of the same name here; any other value throws.
        /// </summary>
        public static Mode ConvertMode(LinkTab.Mode mode)
        {
            switch (mode)
            {
                case LinkTab.Mode.None:
                    return Mode.None;

                case LinkTab.Mode.AlignWithExistingModel:
                    return Mode.AlignWithExistingModel;

                case LinkTab.Mode.UseThisModelsCoordinates:
                    return Mode.UseThisModelsCoordinates;

                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), $"Can't convert {mode} to {nameof(ModelPositioningTab)}.{nameof(Mode)}");
            }
        }

        public ModelPositioningTab()
        {
            InitializeComponent();
            ResizableTabOverride.ApplyTo(this);
            // Removes design-time items, because WPF refuses to set ItemsSource while the Items
            // collection holds entries.
            LinksListView.Items.Clear();
        }

        internal void Show(ShowArgs args, AnswerDelegate answer)
        {
            links = GetLinks(args.cads);

            // With no named nodes there is nothing to align to, so the scene picker and the radio
            // button are hidden and a plain text shows instead.
            if (links.Any())
            {
                LinksListView.ItemsSource = links;
            }
            else
            {
                SelectSceneBlock.Visibility = Visibility.Collapsed;
                ModelCoordinatesRadioButton.Visibility = Visibility.Collapsed;
                ModelCoordinatesTextBlock.Visibility = Visibility.Visible;
            }

            PositioningComboBox.ItemsSource = args.positioningItems;
            PositioningComboBox.SelectedIndex = PositioningHelper.GetPositioningComboBoxItemIndex(args.positioningItems,
                args.positioningType);
            // The combo box is only shown when there is an actual choice, which means two or more
            // items.
            PositioningComboBox.Visibility = PositioningComboBox.Items != null && PositioningComboBox.Items.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Mode.None is rejected here, so callers must pass one of the other two modes.
            // Checking a button runs its Checked handler, which unchecks the other button. Answer
            // is assigned after this switch, so a throw leaves the previous callback in place.
            switch (args.mode)
            {
                case Mode.UseThisModelsCoordinates:
                    ModelCoordinatesRadioButton.IsChecked = true;
                    break;
                case Mode.AlignWithExistingModel:
                    SelectSceneRadioButton.IsChecked = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            Answer = answer;
        }

        private List<LinkUI> GetLinks(IEnumerable<Cad> cads)
        {
            var linksList = new List<LinkUI>();

            foreach (var c in cads)
            {
                // Loads the hierarchy first; link and its root are read only after this call.
                c.LoadSceneHierarchyImportOnly();

                // Cads with no loaded root children add no entries.
                if (c.link?.root?.childs != null)
                {
                    // Every node of one cad shares this id, taken from a hash of the cad's UUID.
                    int cadId = (int) Hash.Int(c.UUID, 0);

                    c.link.traverseNodes(node =>
                    {
                        // UserName is preferred over DisplayName, and nodes that have neither are
                        // left out of the list.
                        string name = string.IsNullOrEmpty(node.UserName) ? node.DisplayName : node.UserName;
                        if (string.IsNullOrEmpty(name))
                            return;

                        ulong uniqueIdLower = node.unique_id;
                        ulong uniqueIdHigher = node.EvvirelId;

                        // Keeps only the low 32 bits of EvvirelId, for example 0x1_0000_0005
                        // becomes 5, so the cast to int below drops no set bits beyond sign.
                        ulong lower = uniqueIdHigher & 0xffffffff;

                        // entity_id holds the whole EvvirelId, instance_cad_part_id holds its low
                        // 32 bits, and sceneBindUniqueId holds unique_id. The ulong to long casts
                        // keep the bit pattern.
                        var link = new LinkUI
                        {
                            LIIL = new SelectionStorageItemLIIL
                            {
                                cad_id = cadId,
                                entity_id = (long)uniqueIdHigher,
                                instance_cad_part_id = (int)lower,
                                sceneBindUniqueId = (long)uniqueIdLower
                            },
                            Name = name
                        };

                        linksList.Add(link);
                    }, 99999);
                }
            }

            return linksList;
        }

        /// <summary>
        /// All outputs start as None or default, so a scene choice with no list selection reports
        /// Mode.None, the same as a cancel.
        /// </summary>
        private void GetParametersFromWindow(out Mode mode, out PositioningType positioning, out SelectionStorageItemLIIL liil)
        {
            mode = Mode.None;
            positioning = PositioningType.None;
            liil = default;

            if (ModelCoordinatesRadioButton.IsChecked == true)
            {
                mode = Mode.UseThisModelsCoordinates;
                positioning = (PositioningComboBox.SelectedItem as PositioningUiItem).PositioningType;
            }
            else if (SelectSceneRadioButton.IsChecked == true)
            {
                LinkUI selected = LinksListView.SelectedItem as LinkUI;

                if (selected != null)
                {
                    mode = Mode.AlignWithExistingModel;
                    liil = selected.LIIL;
                }
            }
        }

        /// <summary>
        /// Filters by case-insensitive substring and tries to keep the current selection. For
        /// example, if "Pump" is selected and "pu" is typed, Pump stays selected at its new index.
        /// If "xyz" is typed and Pump drops out, IndexOf returns -1 and Math.Max turns it into 0,
        /// so the first filtered item is selected.
        /// </summary>
        private void SearchSceneTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            object selected = LinksListView.SelectedItem;
            string target = SearchSceneTextBox.Text.ToLowerInvariant();
            List<LinkUI> filtered = links.Where(link =>
                    link != null &&
                    link.Name?.ToLowerInvariant().Contains(target) == true)
                .ToList();
            LinksListView.ItemsSource = filtered;
            if (selected is LinkUI selectedLink)
            {
                int selectedIndexInFiltered = filtered.IndexOf(selectedLink);
                LinksListView.SelectedIndex = Math.Max(0, selectedIndexInFiltered);
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            GetParametersFromWindow(out var mode, out var positioning, out var liil);

            // Mode, positioning type and link come from the current state of the controls.
            ClearAndInvokeAnswer(mode, positioning, liil);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancel answers with Mode.None and default values.
            ClearAndInvokeAnswer(Mode.None, default(PositioningType), default(SelectionStorageItemLIIL));
        }

        internal void OnWindowClosed()
        {
            // Closing the window answers the same way as Cancel. If OK already answered, this call
            // does nothing.
            ClearAndInvokeAnswer(Mode.None, default(PositioningType), default(SelectionStorageItemLIIL));
        }

        /// <summary>
        /// The callback is copied and Answer is cleared before the call. A second call, such as a
        /// window close after OK or a call made from inside the callback, then finds null and does
        /// not answer again.
        /// </summary>
        private void ClearAndInvokeAnswer(ModelPositioningTab.Mode selectedMode, PositioningType positioning, SelectionStorageItemLIIL liil)
        {
            if (Answer != null)
            {
                AnswerDelegate answer = Answer;
                Answer = null;

                answer(selectedMode,
                    positioning,
                    liil);
            }
        }

        /// <summary>
        /// Keeps the two radio buttons exclusive in code, one setting the other to its opposite.
        /// </summary>
        private void ModelCoordinatesRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            SelectSceneRadioButton.IsChecked = !ModelCoordinatesRadioButton.IsChecked;
        }

        private void SelectModelRadioButton_OnChecked(object sender, RoutedEventArgs e)
        {
            ModelCoordinatesRadioButton.IsChecked = !SelectSceneRadioButton.IsChecked;
            // Picking the scene option preselects the first link, so OK has a node to report.
            LinksListView.SelectedIndex = 0;
        }
    }
}
