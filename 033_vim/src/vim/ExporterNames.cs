namespace vim
{
    /// <summary>
    /// The value types the MicroStation plug-in (007) sets on attributes it stores; the numbers are
    /// those of ralveto.db.AttribBase.ValueType, which the database keeps.
    /// </summary>
    public enum AttributeValueType
    {
        Int64 = ralveto.db.AttribBase.ValueType.Int64,
        DoubleGeneral = ralveto.db.AttribBase.ValueType.Double,
        Boolean = ralveto.db.AttribBase.ValueType.Bool,
        DoubleSqyare = ralveto.db.AttribBase.ValueType.DoubleArea,
        DoubleCubic = ralveto.db.AttribBase.ValueType.DoubleVolume,
    }

    /// <summary>
    /// Who made a sheet (SSheet.cad_creator): the host application's id, as vimexp.Project stores it.
    /// </summary>
    public static class CadCreator
    {
        public const int eBentleyMicrostation = (int)HostApp.Id.Bentley;
    }
}

namespace vim.SearchProto
{
    /// <summary>
    /// Formats of a selection storage slot (SelectionStorageSlot.storage_format) as the viewer reads
    /// them: 1 a packed array of LIIL records, 2 a serialized SelectionStorageItemsLIILS message.
    /// </summary>
    public static class SelectionStorageFormat
    {
        public const int LIIL = 1;
        public const int LIILS = 2;
        /// <summary>The MicroStation plug-in's name for a full SelectionStorageItemsLIILS message.</summary>
        public const int BentleyLIILS_full = LIILS;
    }

    /// <summary>Operations of a selection condition (SelectionCondition.operaion); 0 matches the stored items.</summary>
    public static class SelectionOppertion
    {
        public const int IsEqualTo = 0;
    }
}
