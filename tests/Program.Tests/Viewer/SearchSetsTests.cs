// Issue 19, job 4 (search sets), the part that compiles: sets converted from the previous file
// format (no hierarchy) are put under their folders by 044's EvvirelSetSorter, as SearchSetController
// does on import, and the folder/shared rules the set list uses.
extern alias viewer;
using System;
using System.Collections.Generic;
using vim;
using vim.SearchProto;
using Xunit;
using Sets = viewer::SSet.MarkerSearchSetExtensions;

namespace Program.Tests.Viewer
{
    public class SearchSetsTests
    {
        private static MarkerSearchSet Set(string name, Guid parent, MarkerSearchSet.NodeRole role = MarkerSearchSet.NodeRole.Node)
            => new MarkerSearchSet(role, name) { ParentGUID = parent };

        [Fact]
        public void Converted_sets_go_under_their_folders_with_new_ids_and_set_references_follow()
        {
            var top = Guid.NewGuid();
            var folder = Set("Walls", Guid.Empty, MarkerSearchSet.NodeRole.Folder);
            var concrete = Set("Concrete walls", folder.GUID);
            var lost = Set("Doors", Guid.NewGuid());
            var notConcrete = Set("Not concrete", Guid.Empty);
            var reference = new SetRef { guid = concrete.GUID.ToString() };
            reference.update_GUID();
            var outside = new SetRef { guid = Guid.NewGuid().ToString() };
            outside.update_GUID();
            notConcrete.proto_set = new vim.SearchProto.Set { expression = new List<vim.SearchProto.Set.Token> {
                new vim.SearchProto.Set.Token { type = vim.SearchProto.Set.Token.TokenType.NOT },
                new vim.SearchProto.Set.Token { type = vim.SearchProto.Set.Token.TokenType.CONDITION, condition = new Condition { set_cond = new SetCondition { set_ref = reference } } },
                new vim.SearchProto.Set.Token { type = vim.SearchProto.Set.Token.TokenType.CONDITION, condition = new Condition { set_cond = new SetCondition { set_ref = outside } } },
            } };
            var oldIds = new[] { folder.GUID, concrete.GUID, lost.GUID, notConcrete.GUID };
            var outsideId = outside.GUID;

            var sets = new List<MarkerSearchSet> { concrete, lost, notConcrete, folder };
            new viewer::SSet.EvvirelSetSorter().RefreshAndSort(sets, top);

            // roots in their order, each followed by its children
            Assert.Equal(new[] { lost, notConcrete, folder, concrete }, sets);
            foreach (var s in sets)
                Assert.DoesNotContain(s.GUID, oldIds);
            Assert.Equal(folder.GUID, concrete.ParentGUID);
            Assert.Equal(top, lost.ParentGUID);
            Assert.Equal(top, folder.ParentGUID);
            Assert.Equal(concrete.GUID, reference.GUID);
            Assert.Equal(concrete.GUID.ToString(), reference.guid);
            Assert.Equal(outsideId, outside.GUID);
        }

        [Fact]
        public void Only_a_folder_shared_with_everyone_is_a_shared_folder()
        {
            var folder = Set("Walls", Guid.Empty, MarkerSearchSet.NodeRole.Folder);
            var set = Set("Concrete walls", folder.GUID);
            Assert.True(Sets.IsFolder(folder));
            Assert.False(Sets.IsFolder(set));
            Assert.False(Sets.IsSharedFolder(folder));

            folder.share = MarkerSearchSet.ShareEnum.Everyone;
            set.share = MarkerSearchSet.ShareEnum.Everyone;
            Assert.True(Sets.IsShared(set));
            Assert.True(Sets.IsSharedFolder(folder));
            Assert.False(Sets.IsSharedFolder(set));
        }
    }
}
