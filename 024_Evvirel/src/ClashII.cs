/*
 * Walks every clash test in the main document's clash data and goes depth-first through each
 * test's nested groups. It recurses only into children that are GroupItem instances, and nothing
 * is returned.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace Evvirel
{
    public static class ClashII
    {
        private static void RecurseTestChildren(GroupItem group)
        {
            foreach (var savedItem in group.Children)
            {
                GroupItem childGroup = savedItem as GroupItem;
                if (childGroup != null) RecurseTestChildren(childGroup);
            }
        }

        public static void GetClashes()
        {
            var doc = Autodesk.Navisworks.Api.Application.MainDocument;
            var clash = doc.GetClash();
            foreach (var savedItem in clash.TestsData.Tests)
            {
                // The cast throws InvalidCastException if an entry in Tests is not a ClashTest.
                var test = (Autodesk.Navisworks.Api.Clash.ClashTest)savedItem;
                RecurseTestChildren(test);
            }
        }

    }
}
