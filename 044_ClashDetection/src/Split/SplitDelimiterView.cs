/*
 * View type for the menu's delimiter rows, with no behaviour of its own.
 */
using ui6;

namespace Split
{
    public class SplitDelimiterView : BaseView5
    {
    }
}
