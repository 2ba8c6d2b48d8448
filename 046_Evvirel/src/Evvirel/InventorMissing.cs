// Pieces of the Inventor add-in that the first commit names but does not hold, written from their callers.
using vim.SearchProto;

namespace Evvirel
{
    /// <summary>Which Inventor axis points up (see InventorUnitAndCsInfo.GetCoordinateSystem).</summary>
    public enum INV_CoordSystem { Z_UP, Y_UP }

    /// <summary>The names the camera and switchback code compare InvCoordinateSystem with.</summary>
    public static class InventorCoordinateSystem
    {
        public const INV_CoordSystem Z_Up = INV_CoordSystem.Z_UP;
        public const INV_CoordSystem Y_Up = INV_CoordSystem.Y_UP;
    }

    /// <summary>
    /// Sheets are exported as PDF under the "Sheet" category.
    /// </summary>
    public class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS(vimexp.Project prj) : base(prj) { }

        public override string SheetCategoryName { get { return "Sheet"; } }
        public override string SheetExt { get { return ".pdf"; } protected set { } }
    }

    /// <summary>The switchback link being answered and the file (without extension) of the active document.</summary>
    public readonly struct SwitchbackLinkData
    {
        public SwitchbackLinkData(vim.SwitchbackLink link, string fileName)
        {
            Link = link;
            FileName = fileName;
        }
        public vim.SwitchbackLink Link { get; }
        public string FileName { get; }
    }
}

namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }

    public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
