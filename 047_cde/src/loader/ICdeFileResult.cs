namespace loader
{
    /// <summary>
    /// Unified structure of CDE file loading results
    /// </summary>
    public interface ICdeFileResult : IHasDataOrCdeResult<FileLoadResult?>
    { }
#if REPEAT_OF_LoaderInterfaces // repeat of loader.ICdeFileWithVersionResult in LoaderInterfaces.cs (the fuller copy)
    /// <summary>
    /// Result that also carries the version and version label of the loaded file.
    /// </summary>
    public interface ICdeFileWithVersionResult : ICdeFileResult
    {
        string version { get; }
        string versionLabel { get; }
    }
#endif

    /// <summary>
    /// Either a loaded file or a failure code, with optional extra text shown for unknown errors.
    /// </summary>
    public struct CdePathResult : ICdeFileResult, IHasDataOrCdeResult<FileLoadResult?>
    {
        private FileLoadResult? fileRes;
        private CdeResult result;
        private string extraErrorReason;

        public CdePathResult(FileLoadResult? fileRes, CdeResult result, string extraErrorReason = null)
        {
            this.fileRes = fileRes;
            this.result = result;
            this.extraErrorReason = extraErrorReason;
        }

        /// <summary>
        /// Success depends only on whether a file is present; with none it becomes UNKNOWN_ERROR
        /// with no extra text.
        /// </summary>
        public CdePathResult(FileLoadResult? fileRes) : this(fileRes, fileRes.HasValue ? CdeResult.SUCCESS : CdeResult.UNKNOWN_ERROR)
        { }

        CdeResult IHasDataOrCdeResult<FileLoadResult?>.GetResult(out FileLoadResult? info)
        {
            info = fileRes;
            return this.result;
        }


        string IHasDataOrCdeResult<FileLoadResult?>.GetExtraErrorText() => this.extraErrorReason;
    }
}
