/*
 * Maps a property type to its fixed column width: 190 for the modification date, 87 for size, and
 * 0 for anything else, including combined flags, which match neither case.
 */
namespace cde.maingallery
{
    public class PropColumnsConfig
    {
        const float ModificationDateColumnWidth = 190f;
        const float SizeColumnWidth = 87f;

        public static float TryGetWidthByPropType(PropTypeFlags singleFlag)
        {
            return singleFlag switch
            {
                PropTypeFlags.ModificationDate => ModificationDateColumnWidth,
                PropTypeFlags.Size => SizeColumnWidth,
                _ => 0,
            };
        }
    }
}
