/*
 * Test view holding a single name field of the main text field type.
 */
namespace ui6.tableView.test
{
    using UnityEngine;
    using ui7;

    public class TestElementLeftStaticView : BaseView5
    {
        public TestElementView.MainTextField Name;
    }
}
