/*
 * Builds the list of model positioning choices that a dialog shows for one plugin id. The plugin's
 * built-in positionings come first, followed by one Custom entry per named custom positioning, and
 * the first entry is preselected.
 */
using System.Collections.ObjectModel;
using System.Linq;
using vim;
using static vim.HostApp;
using SharedGui.Scheduler.Helpers;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels
{
    public class InitialModelPositioningViewModel : BaseViewModel
    {
        private PositioningUiItem _selectedItem;

        public string DialogText { get; }

        public ObservableCollection<PositioningUiItem> PositioningItems { get; }

        public PositioningUiItem SelectedItem
        {
            get
            {
                return _selectedItem;
            }

            set
            {
                SetField(ref _selectedItem, value);
            }
        }

        public InitialModelPositioningViewModel(Id id, Positionings customPositionings)
        {
            DialogText = IsImportPlugin(id)
                             ? PellaTia.Resources.ModelPositioningImportDescription
                             : PellaTia.Resources.ModelPositioningDescription;

            var items = PluginPositioningEnum(id).Select(x => new PositioningUiItem(x));

            // A null customPositionings makes the comparison false, so only the built-in entries
            // are listed.
            if (customPositionings?.list.Count > 0)
            {
                items = items.Concat(customPositionings.list.Select(item => new PositioningUiItem(PositioningType.Custom, item.Name)));
            }

            PositioningItems = new ObservableCollection<PositioningUiItem>(items);
            // At least one entry is needed here; an empty collection makes this index throw
            // ArgumentOutOfRangeException.
            SelectedItem = PositioningItems[0];
        }
    }
}
