/*
 * Defines the shared shape of an item in multi-item operations: the untyped base holds the display
 * data and flag bits, and the generic layer adds a typed id that alone decides equality and
 * hashing, so hash sets of selected items treat items with equal ids as one entry. Subclasses
 * supply the per-service actions and the id comparison.
 */
using cde.util;

namespace cde.multioperations
{
    public abstract class BaseMultiOperationItem<ID> : BaseMultiOperationItem
    {
        protected ID Id { get; }
        public BaseMultiOperationItem(ID id, bool isFolder, string name, CDEItemFlags flags, string fileExtension = null)
            : base(isFolder, name, flags, fileExtension)
        {
            Id = id;
        }

        /// <summary>
        /// The concrete subclass is not checked: any two items with the same ID type and equal ids
        /// compare equal, for example a Box item and a Forge file item holding the same id string.
        /// </summary>
        public override bool Equals(object other) =>
            other is BaseMultiOperationItem<ID> baseMaoItem && IsThis(baseMaoItem.Id);

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        protected abstract bool IsThis(ID otherId);
    }

    public abstract class BaseMultiOperationItem
    {
        private CDEItemFlags flags;
        /// <summary>
        /// True when the AvailableOffline bit is set in the flags given at construction; the flags
        /// are not changed afterwards.
        /// </summary>
        public bool IsMAO => (flags & CDEItemFlags.AvailableOffline) != 0;
        public bool IsConvertedToSheet => (flags & CDEItemFlags.Has2DSheet) != 0;
        
        public bool IsFolder { get; }
        public string Name { get; }
        public string FileExtension { get; }

        protected BaseMultiOperationItem(bool isFolder, string name, CDEItemFlags flags, string fileExtension)
        {
            this.flags = flags;
            IsFolder = isFolder;
            Name = name;
            // Folders and missing extensions both become empty text: a folder given "pdf" stores
            // "", a file given null stores "", and a file given "pdf" keeps "pdf".
            FileExtension = (IsFolder || string.IsNullOrEmpty(fileExtension)) ? string.Empty : fileExtension;
        }

        public abstract void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline);
        public abstract void LoadIn(IMultiOperationFileLoader loader);
        public abstract issue.VimCdeLinkData? ToCDELink();

        public abstract override bool Equals(object other);
        public abstract override int GetHashCode();
    }
}
