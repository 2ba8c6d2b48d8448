// Written for the build: the value kinds of a property condition's DataType.type, by the names the Revit
// plug-in (037 PlansExporter) uses; same numbers as vim.SearchProto.PropertyCondition.DataType.TypeEnum.
namespace vim
{
    public enum EntityDataType
    {
        NONE = 0,
        LONG = 1,
        DOUBLE = 2,
        BOOL = 3,
        IDENTIFIER_STRING = 4,
        STRING = 5,
        TIME = 6,
    }
}
