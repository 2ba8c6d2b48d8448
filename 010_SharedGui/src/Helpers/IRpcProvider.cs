/*
 * Contract for talking to a CAD application. Synchronous calls check whether it is loaded and
 * connected and return model, family and public-id strings. Async calls launch it with
 * ExportParams and a cancellation token and fetch views and worksets, descriptions, sheet updates,
 * merge data and positionings. PublishPropertyType names export options.
 */
using System.Threading;
using System.Threading.Tasks;
using vim;

namespace SharedGui.Helpers
{
    public enum PublishPropertyType
    {
        Export3DModel,
        ExportViewpoints,
        ExportTextures,
        ExportGrids,
        ExportRooms,
        ExportAreas,
        ExportLines,
        ExportPointCloud,
        ExportSheets
    }

    public interface IRpcProvider
    {
        bool CheckAppCadIsLoaded();

        bool CadIsConnected();

        string GetModelName();

        string GetCadFamilyName();

        string GetCadPublicId();

        Task<bool> LaunchCad(CancellationToken cancellationToken, ExportParams exportParams, bool forceGuiForSettings);

        Task<ExportNightViewsAndWorksets> GetViewsAndWorksetsAsync();

        Task<ObjectDescripData> GetAdditionalDescAsync();

        Task<ExportParams> GetSheetsUpdateAsync(ExportParams exportParams);

        Task<CadMergeData> GetMergeDataAsync();

        Task<Positionings> GetCustomPositioningsAsync();
    }

}
