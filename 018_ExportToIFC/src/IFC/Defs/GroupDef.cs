
/*
 * Pairs a group instance handle with its property set handle; both are fixed once the object is
 * constructed.
 */
namespace ExportToIFC.IFC.Defs
{
    public class GroupDef
    {
        public readonly nint GroupInstance;
        public readonly nint PropsSet;

        public GroupDef(nint groupInstance, nint propsSet)
        {
            GroupInstance = groupInstance;
            PropsSet = propsSet;
        }
    }
}
