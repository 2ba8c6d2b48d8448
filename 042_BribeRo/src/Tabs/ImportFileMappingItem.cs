/*
 * Describes one file to be imported: its path, its parent transform, the importer app chosen from
 * the file name, and the CAD it is mapped to. Only AvailableCads raises PropertyChanged, so a
 * bound list refreshes when its choices change, but changes to MappedCad are not announced.
 */
using System.Collections.Generic;
using System.ComponentModel;
using vim;
using ralveto;

namespace BribeRo.Tabs
{
    public class ImportFileMappingItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public readonly Transform_d ParentTransform;
        
        private IEnumerable<MappedCad> _availableCads;
        public ImportFileMappingItem(vim.Rpc.Model model)
        {
            FilePath = model.Path;
            ParentTransform = model.ParentTransform;
            // Worked out once from the path when the item is built, and it does not change
            // afterwards.
            AppId = Utils.GetImporterAppIdByFileName(model.Path);
        }

        public HostApp.Id AppId { get; }
        public string FileName => System.IO.Path.GetFileName(FilePath);
        public string FilePath { get; }
        public MappedCad MappedCad { get; set; }
        public IEnumerable<MappedCad> AvailableCads
        {
            get => _availableCads;
            set
            {
                _availableCads = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableCads)));
            }
        }
    }
}
