// The AutoCAD plug-in's selection provider (041 LIILS), as AutocadToBeldelin.CreateVisualOperations
// joins it: ProviderFactory.From(link data, entity id).Get() for each picked entity of the drawing.
extern alias acad;
using Autodesk.AutoCAD.DatabaseServices;
using acad::Evvirel.LIILS.AUTOCAD;
using vim;
using vim.SearchProto;
using Xunit;

namespace Program.Tests.Acad
{
    public class SelectionLiilsTests
    {
        static ObjectId AddSolid()
        {
            var db = new Database(true, true);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var box = new Solid3d();
                ms.AppendEntity(box);
                box.CreateBox(1, 1, 1);
                tr.Commit();
                return box.ObjectId;
            }
        }

        static SelectionStorageItemLIILS Pick(SwitchbackLink link, ObjectId id)
        {
            return new ProviderFactory().From(new SwitchbackLinkData(link, "example"), id).Get();
        }

        [Fact]
        public void ModelLink_CopiesTheSceneIds_AndNamesTheEntityByItsHandle()
        {
            var id = AddSolid();
            var link = new SwitchbackLink { Type = SwitchbackLink.LinkType.Model };
            link.LIIL = new SelectionStorageItemLIIL { cad_id = 3, instance_cad_part_id = 7, entity_id = 99, sceneBindUniqueId = 5 };

            var item = Pick(link, id);

            Assert.Equal(id.Handle.ToString(), item.authoring_tool_id);
            Assert.Equal(3, item.cad_id);
            Assert.Equal(7, item.instance_cad_part_id);
            Assert.Equal(5, item.sceneBindUniqueId);
            Assert.Equal(0, item.entity_id);
        }

        [Fact]
        public void PositioningLink_GivesOnlyTheHandle()
        {
            var id = AddSolid();
            var link = new SwitchbackLink { Type = SwitchbackLink.LinkType.Positioning };
            link.LIIL = new SelectionStorageItemLIIL { cad_id = 3, instance_cad_part_id = 7, sceneBindUniqueId = 5 };

            var item = Pick(link, id);

            Assert.Equal(id.Handle.ToString(), item.authoring_tool_id);
            Assert.Equal(0, item.cad_id);
            Assert.Equal(0L, item.sceneBindUniqueId);
        }
    }
}
