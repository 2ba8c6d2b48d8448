namespace Evvirel.Clashes
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value matches no member.
    /// </summary>
    public enum ExportProtocolStatus
    {
        Error = 1,
        
        Started,
        
        ReadyForNext,

        // the spellings 042's Excel export answers with: the workbook created (started), a batch taken (ready for the next)
        ERROR = Error, CREATED = Started, DATA_PROCESSED = ReadyForNext,
        Ok = Started, // 015 AppViewerMaster: the start answer it waits for
    }
    
    /// <summary>
    /// Each request name ends with the name of the IExportSupporter method it maps to.
    /// </summary>
    public static class ExportRpcNames
    {
        public const string StartToExcel = "RpcRequest_Export_StartToExcel";
        public const string AppendData = "RpcRequest_Export_AppendData";
        public const string FinalizeExport = "RpcRequest_Export_FinalizeExport";
    }

    public interface IExportSupporter
    {
        ExportProtocolResponse StartToExcel(StartArgs request);
        ExportProtocolResponse AppendData(AppendDataToExportArgs request);
        amazon.lib.SimpleResponse FinalizeExport(amazon.lib.Void request);
    }
}
