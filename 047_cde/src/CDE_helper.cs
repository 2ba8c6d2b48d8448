/*
 * Maps provider strings from project and marker CDE links onto a fixed list of five CDE objects,
 * builds CdeFileLink values from them and turns load results into user-facing error text. Nested
 * loaders ask a CDE object to download a file, either by file id or by marker link, and wrap the
 * callback's result, version and label into a CdeWithVersionPathResult. FileBase keeps each file's
 * observable state (path, offline flag, sync date, version ids, label, MAO flag). It uses a
 * versionToken object so that asynchronous results arriving after a version change are dropped.
 * GetFileLoader wraps a loadable in an EmbeddedDocumentFileLoader and routes each outcome to an
 * ILoadingUI, but only while that loader is still the one returned by loaderGetter.
 */
using amazon.lib;
using aux;
using embedded_viewer;
using loader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ralveto;
using vim;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Immutable pair of a CDE object and a file id. CreateCdeLink only builds one when the id is
/// non-empty, but this constructor itself accepts any string, including null.
/// </summary>
public struct CdeFileLink
{
    public CdeFileLink( NN<ICde> cdeObj, string fileId )
    {
        this.cdeObj = cdeObj;
        this.fileId = fileId;
    }

    public NN<ICde> cdeObj { get; }
    public string fileId { get; }
}

/// <summary>
/// dummy version checker that says full file is last version
/// </summary>
public class IsLastVersion_TRUE : ICheckerIsVersionLast
{
    /// <summary>
    /// Reports true synchronously on every call; a null callback makes the call do nothing.
    /// </summary>
    void ICheckerIsVersionLast.Check( Action<bool?> callback ) => callback?.Invoke( true );
}

public static class CdeHelper
{
    /// <summary>
    /// Filled on the first read of CDEProviders and reused afterwards, so providers added to
    /// Project.CDELink.Providers later are not seen through this property.
    /// </summary>
    private static List<string> _CDEProviders = null;
    public static IEnumerable<string> CDEProviders
    {
        get
        {
            if ( _CDEProviders == null )
            {
                // Copied into a new list, then checked for prefix collisions and compared in
                // length with CDEs. Both checks only log errors: the list is still cached and
                // returned.
                _CDEProviders = new List<string>( Project.CDELink.Providers );
                CheckProvidersForStartWith( _CDEProviders );

                if ( _CDEProviders.Count != CDEs.Count )
                    Debug.LogError( "cde providers and objects count dont match" );
            }
            return _CDEProviders;
        }
    }

    /// <summary>
    /// Compares every unordered pair once, since j starts at i + 1, so n providers take n(n-1)/2
    /// checks. For example "box" and "boxed" would log an error while "box" and "forge" would not.
    /// Two equal strings also log, because each starts with the other.
    /// </summary>
    private static void CheckProvidersForStartWith( List<string> providers )
    {
        // make sure no provider is prefix of other one 
        // this is needed for correct filters presets work
        for ( int i = 0; i < providers.Count; i++ )
        {
            for ( int j = i + 1; j < providers.Count; j++ )
            {
                var one = providers[ i ];
                var other = providers[ j ];
                if ( one.StartsWith( other ) || other.StartsWith( one ) )
                {
                    Debug.LogError( "provider is start of other provider, filters presets won't work" );
                }
            }
        }
    }

    /// <summary>
    /// Five CDE objects in a fixed order. CDEProviders checks only that its own count matches this
    /// list, not the order or which names map to which object.
    /// </summary>
    public static List<NN<ICde>> CDEs { get; } = new List<NN<ICde>> { BoxHelper.GetCde(), ProcoreHelper.GetCde(), ForgeHelper.GetCde(), SharepointHelper.GetCde(), AsiteHelper.GetCde() };
    

    /// <summary>
    /// Matched with a case-insensitive suffix test by IsEmbeddedImg and IsEmbeddedSheet, so
    /// "Photo.JPG" counts as an image and "Plan.PDF" as a sheet.
    /// </summary>
    static List<string> imgCdeExtensions = new List<string> { ".jpg", ".jpeg", ".png" };
    static List<string> sheetCdeExtensions = new List<string> { ".pdf", ".dwfx" };

    public static bool IsEmbeddedImg( string filename )
    {
        foreach ( string extension in imgCdeExtensions )
            if ( filename.EndsWithCaseInsensitive( extension ) )
                return true;
        return false;
    }

    public static bool IsEmbeddedSheet( string filename )
    {
        foreach ( string extension in sheetCdeExtensions )
            if ( filename.EndsWithCaseInsensitive( extension ) )
                return true;
        return false;
    }

    /// <summary>
    /// The sheet test runs first. The two extension lists share no entry, so the order only matters
    /// if they are changed. Any other name, such as "model.ifc", gives null.
    /// </summary>
    public static EmbeddedShowType? IsEmbeddedType( this string filename )
    {
        if ( IsEmbeddedSheet( filename ) )
            return EmbeddedShowType.SHEET;
        else if ( IsEmbeddedImg( filename ) )
            return EmbeddedShowType.IMG;
        else
            return null;
    }

    /// <summary>
    /// Returns null when the link is null or its provider is unknown, since GetCdeType then yields
    /// null. Otherwise it defers to the overload, which also returns null for an empty FileId.
    /// </summary>
    public static CdeFileLink? CreateCdeLink(Project.CDELink vibCdeLink)
    {
        var cdeType = GetCdeType( vibCdeLink );
        return cdeType != null
            ? CreateCdeLink( GeneralHelper.CreateNN( cdeType ).Value, vibCdeLink.FileId )
            : null;
    }

    /// <summary>
    /// Only a non-null, non-empty fileId produces a link. The cast gives both branches of the
    /// conditional the same nullable type.
    /// </summary>
    public static CdeFileLink? CreateCdeLink( NN<ICde> cdeType, string fileId )
    {
        return !String.IsNullOrEmpty( fileId )
            ? (CdeFileLink?)new CdeFileLink( cdeType, fileId )
            : null;
    }

    /// <summary>
    /// A missing result gives the generic unknown-error text. Otherwise the localized reason is
    /// inserted into the CDE object's FailedToDisconnectFormat.
    /// </summary>
    public static string GetDisconnectErrorText( ResultInfo? resultOptional, NN<ICde> cde )
    {
        if ( resultOptional == null )
            return UserText.UnknownError;
        else
        {
            var str = GetLocalizedErrorReason( resultOptional.Value, cde );
            return String.Format( cde.nn.FailedToDisconnectFormat, str );
        }

    }

    /// <summary>
    /// The checks run in order: lost login, no access, offline, invalid shortcut, then network-type
    /// codes. The first match wins, so a result that is both a no-login and an offline result
    /// reports the not-logged-in text.
    /// </summary>
    public static string GetLocalizedErrorReason(ResultInfo resultOptional, NN<ICde> cde)
    {

        var result = resultOptional;
        // access was lost already 
        if ( loader.Helper.IsNoLoginResult( result.res ) )
            return GetNotLoggedInText( cde );

        else if ( loader.Helper.IsNoAccessResult( result.res ) )
            return UserText.AccessDeniedReason;

        else if ( loader.Helper.IsOfflineResult( result.res ) )
            return UserText.NoInternetConnection;

        else if ( result.res == Result.SHORTCUT_INVALID )
            return UserText.CDEShortcutDoesNotExist;

        else if ( result.res == Result.AUTH_310 || result.res == Result.NETWORK_ERR )
        {
            // AUTH_310 and NETWORK_ERR share one message. UserInfo, when non-empty, is inserted
            // into NetworkErrorFormat; otherwise the plain network text is used.
            if ( !String.IsNullOrEmpty( result.UserInfo ) )
                return String.Format( UserText.NetworkErrorFormat, result.UserInfo );
            else
                return UserText.NetworkErrorSimple;
        }
        else
        {
            // Any other code shows UserInfo as it is, falling back to the unknown-error text when
            // UserInfo is null or empty.
            if ( !String.IsNullOrEmpty( result.UserInfo ) )
                return result.UserInfo;
            else
                return UserText.UnknownError;
        }
    }



    // create version string from revision
    public static string GetRevisionID( ralveto.db.ProjectRev rev ) => String.Format( "[Evvirel]{0}", rev.number.ToString() + rev.branch_type.ToString() );

    /// <summary>
    /// Builds "[provider] fileId version_id". For provider "box", file "123" and version "v2" this
    /// gives "[box] 123 v2". A null version_id yields null, which RefreshHistoryId_UI stores as the
    /// history id.
    /// </summary>
    public static string GetVersionEvvirelGUID( CdeFileLink cdelink, string version_id )
    {
        if ( version_id != null )
        {
            return String.Format( "[{0}] {1} {2}", cdelink.cdeObj.nn.Provider(), cdelink.fileId, version_id);

        }
        return null;
    }

    /// <summary>
    /// Exact, case-sensitive match on both provider and file id; a null link is never equal.
    /// </summary>
    public static bool IsEquals( Project.CDELink cdeLink, string provider, string fileId ) 
        => cdeLink != null && cdeLink.Provider == provider && cdeLink.FileId == fileId;

    /// <summary>
    /// A null link returns null without logging; otherwise the provider string alone decides the
    /// CDE object.
    /// </summary>
    public static ICde GetCdeType( Project.CDELink link )
    {
        if ( link != null )
        {
            return GetCdeType( link.Provider );
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Matches five exact lowercase provider names. Anything else, null included, logs an error and
    /// returns null, so every caller must check the result. A provider added to CDEs without a
    /// branch here cannot be resolved from a link.
    /// </summary>
    public static ICde GetCdeType( string Provider )
    {
        if ( Provider == "procore" )
            return ProcoreHelper.GetCde().nn;
        if ( Provider == "box" )
            return BoxHelper.GetCde().nn;
        if ( Provider == "forge" )
            return ForgeHelper.GetCde().nn;
        if ( Provider == "sharepoint" )
            return SharepointHelper.GetCde().nn;
        if ( Provider == "asite" )
            return AsiteHelper.GetCde().nn;
        Debug.LogError( "Achtung : Unknown cde provider " + ( Provider ?? "null" ) );
        return null;
    }

    /// <summary>
    /// Each Create call hands out a fresh LastVersionFileLoader over the same link, so FileBase
    /// gets a new loader for every load it starts.
    /// </summary>
    public class LastVersionFileLoaderCreator : ICdeFileLoaderCreator
    {
        private CdeFileLink data;
        public LastVersionFileLoaderCreator( CdeFileLink data ) => this.data = data;
        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create() => new LastVersionFileLoader( data );
    }

    /// <summary>
    /// loader that finds last file version when loads
    /// </summary>
    public class LastVersionFileLoader : ILoader<ICdeFileWithVersionResult>
    {
        private CdeFileLink link;
        public LastVersionFileLoader( CdeFileLink link ) => this.link = link;

        /// <summary>
        /// result stays false when no project is loaded or when RequestFileDownload returns false.
        /// In those cases the handler at once gets an unexpected-error result with null version and
        /// label. When the request is accepted, the handler runs later from the CDE callback
        /// instead.
        /// </summary>
        private void Load( Action<AmazonFileResult, string, string> loadHandler = null )
        {
            var result = false;
            var proj = LoadedProject.Instance;
            if ( proj != null )
                result = link.cdeObj.nn.RequestFileDownload( proj, link.fileId,
                    ( ResultInfo resInfo, string resPath, string version, string versionLabel, Project.CDEsCache.FileExt fileExt ) => {                        
                        // The sync date is the cache entry's updated_at, or null when the callback
                        // passes no cache entry.
                        DateTime? syncDate = GetSyncDate( fileExt );
                        loadHandler?.Invoke( new AmazonFileResult( resInfo, resPath, syncDate ), version, versionLabel != null ? versionLabel.ToString() : null );
                    } );
            if ( !result )
                loadHandler?.Invoke( AmazonFileResult.CreateUnexpectedError(), null, null );
        }
        /// <summary>
        /// Adapts the three-argument callback to the loader interface. The AmazonFileResult is
        /// converted to a CDE result and wrapped together with the version and label.
        /// </summary>
        void ILoader<ICdeFileWithVersionResult>.Load( Action<ICdeFileWithVersionResult> loadHandler )
            => Load( ( AmazonFileResult res, string str, string num ) => loadHandler?.Invoke( new CdeWithVersionPathResult( loader.Helper.Convert2CdeResult( res ), str, num ) ) );
    }

    /// <summary>
    /// Forwards result and error-text queries to the wrapped CdePathResult and adds the version id
    /// and label as extra read-only data.
    /// </summary>
    public struct CdeWithVersionPathResult : ICdeFileWithVersionResult
    {

        private IHasDataOrCdeResult<FileLoadResult?> result;
        private string version;
        private string versionLabel;
        string ICdeFileWithVersionResult.version => version;
        string ICdeFileWithVersionResult.versionLabel => versionLabel;
        public CdeWithVersionPathResult( CdePathResult result, string version, string versionLabel )
        {
            this.version = version;
            this.versionLabel = versionLabel;
            this.result = result;
        }
        CdeResult IHasDataOrCdeResult<FileLoadResult?>.GetResult( out FileLoadResult? info ) => result.GetResult( out info );
        string IHasDataOrCdeResult<FileLoadResult?>.GetExtraErrorText() => result.GetExtraErrorText();
    }

    /// <summary>
    /// Like LastVersionFileLoaderCreator, each Create call returns a new loader over the same
    /// marker link.
    /// </summary>
    internal class MarkerAttachFileLoaderCreator : ICdeFileLoaderCreator
    {
        private vim.Marker.CDELink vimCdeLink;
        public MarkerAttachFileLoaderCreator( Marker.CDELink vimCdeLink ) => this.vimCdeLink = vimCdeLink;
        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create() => new MarkerAttachFileLoader( vimCdeLink );
    }

    public class MarkerAttachFileLoader : ILoader<ICdeFileWithVersionResult>
    {
        private Marker.CDELink vimCdeLink;
        public MarkerAttachFileLoader( Marker.CDELink vimCdeLink ) => this.vimCdeLink = vimCdeLink;

        void ILoader<ICdeFileWithVersionResult>.Load( Action<ICdeFileWithVersionResult> loadHandler )
            => Load( ( AmazonFileResult res, string version, string versionNum ) => loadHandler?.Invoke( new CdeWithVersionPathResult( loader.Helper.Convert2CdeResult( res ), version, versionNum ) ) );

        /// <summary>
        /// result is set to true before RequestLinkDownload is called, so from then on any failure
        /// reaches the handler only through the download callback. Without a loaded project or a
        /// known provider, the handler gets an unexpected error right away.
        /// </summary>
        private void Load( Action<AmazonFileResult, string, string> loadHandler = null )
        {            
            var result = false;
            var proj = LoadedProject.Instance;
            if ( proj != null )
            {
                ICde cdeType = CdeHelper.GetCdeType( vimCdeLink );
                if ( cdeType != null )
                {
                    // Missing company or project ids only write a log line; the download is still
                    // requested.
                    if ( vimCdeLink.CompanyId == null || vimCdeLink.ProjectId == null )
                        amazon.lib.Log.Write( "ACHTUNG! missing CompanyId or ProjectId in vimCdeLink for '" + vimCdeLink.Name + "'. It may be old attach and need to be deleted" );

                    result = true;
                    cdeType.RequestLinkDownload( proj, vimCdeLink,
                         ( ResultInfo resInfo, string resPath, string version, string versionNum, Project.CDEsCache.FileExt fileExt ) => {
                             DateTime? syncDate = GetSyncDate( fileExt );
                             loadHandler?.Invoke( new AmazonFileResult( resInfo, resPath, syncDate ), version, versionNum );
                         } );
                }
            }
            if ( !result )
                loadHandler?.Invoke( AmazonFileResult.CreateUnexpectedError(), null, null );
        }
    }



    /// <summary>
    /// IsEvvirelSheetRevizion is always false here and GetEvvirelSheetRevizion always null. data is
    /// never assigned in this class, and sheetRev is set only through the explicit interface
    /// method.
    /// </summary>
    public abstract class FileRevision : RevisionStory.IRevision
    {
        protected RevisionStory.SheetRowData data;
        protected SheetAndRev sheetRev;

        public bool IsEvvirelSheetRevizion => false;

        public abstract NN<IRevisionItem> GetRevisionItem();

        public RevisionStory.SheetRowData GetData() => data;

        public RevisionStory.IEvvirelSheetRevizion GetEvvirelSheetRevizion() => null;

        void RevisionStory.IRevision.SetSheetAndProjRevision( SheetAndRev sheetRev )
        {
            this.sheetRev = sheetRev;
        }
    }

    /// <summary>
    /// Subclasses supply the MAO state, version selection, label loading, revision holder and
    /// gallery view. _isMAO stays false until a subclass calls Init.
    /// </summary>
    public abstract class FileBase : ICdeFile
    {
        protected readonly string name;
        private readonly CdeFileLink cdeLink;
        private readonly NN<ICde> CdeType;

        private readonly EventedProperty<bool> isOffline;
        private readonly EventedProperty<DateTime?> syncDate;
        private readonly EventedProperty<string> filePath;
        private readonly EventedProperty<string> historyID_UI;
        private readonly EventedProperty<string> versionIdProp;
        private readonly EventedProperty<string> lastOnlineOrCachedLoaded_versionId;
        private readonly EventedProperty<bool> _isMAO;
        readonly EventedProperty<string> _versionLabel;

        public IGetEventedProperty<bool> isMAO => _isMAO;
        IEventedProperty<string> ICdeFile.versionLabel => _versionLabel;


        /// <summary>
        /// Not readonly because LoadValuesFrom can replace it with another file's creator.
        /// </summary>
        protected ICdeFileLoaderCreator loaderCreator;

        protected FileBase( string name, CdeFileLink cdeLink, ICdeFileLoaderCreator loaderCreator )
        {
            this.name = name;
            this.loaderCreator = loaderCreator;
            this.cdeLink = cdeLink;
            lastOnlineOrCachedLoaded_versionId = new EventedProperty<string>();
            versionIdProp = new EventedProperty<string>();
            filePath = new EventedProperty<string>();
            isOffline = new EventedProperty<bool>( default );
            syncDate = new EventedProperty<DateTime?>( default );
            historyID_UI = new EventedProperty<string>();
            _versionLabel = new EventedProperty<string>();

            // Both version ids feed the history id, so a change in either one recomputes it. The
            // call at the end of the constructor seeds it while both ids are still null.
            lastOnlineOrCachedLoaded_versionId.OnChanged += ( string s ) => RefreshHistoryId_UI();
            versionIdProp.OnChanged += ( string s ) => RefreshHistoryId_UI();

            _isMAO = new EventedProperty<bool>();

            RefreshHistoryId_UI();
        }

        protected abstract bool GetMaoState();
        protected abstract void RequestMaoStateChange( bool v );

        protected void Init()
        {
            _isMAO.Value = GetMaoState();
        }

        /// <summary>
        /// Requests the opposite of the cached state, then reads the real state back instead of
        /// trusting the request, so a refused change leaves the property as it was. The statistic
        /// is recorded only when the state ends up true.
        /// </summary>
        public void HandleMaoToggle()
        {
            RequestMaoStateChange( !_isMAO.Value );
            _isMAO.Value = GetMaoState();

            if ( _isMAO.Value )
                Statistics.AddStat( StatActionType.ALTERNATIVES_ALLOWED );
        }

        string ICdeFile.Name => name;
        CdeFileLink ICdeFile.GetCdeLink() => cdeLink;

        IEventedProperty<string> ICdeFile.FilePath => filePath;
        IEventedProperty<string> ICdeFile.HistoryID => historyID_UI;
        IGetEventedProperty<bool> ICdeFile.IsOfflineProp() => isOffline;
        IGetEventedProperty<DateTime?> ICdeFile.OfflineSyncDateProp() => syncDate;

        ILoader<ICdeFileWithVersionResult> ICdeFile.GetNewLoader() => loaderCreator.Create();


        //prevents asynchronously loaded path's to be taken into use
        //as soon as something changes current version (upon loading something),
        // all that was loaded is invalidated
        private object versionToken = new object();

        /// <summary>
        /// The token is captured before any work starts, so later callbacks can be matched to the
        /// version that was current at call time. A path already loaded for this version is reused
        /// when data.tryUseLoadedFilePath is set. Otherwise a new loader is created, and handlers
        /// are attached that record the path, offline flag and sync date, and the version id and
        /// label.
        /// </summary>
        void ICdeFile.LoadVectorSheetIn( SheetLoadInPresenterData2 data, Vector2 viewportUiSize )
        {
            object localToken = versionToken;

            //for more deatils see comment on versionToken definition, following is similar
            // this code handles that there was path loaded before
            var filePathNN = GeneralHelper.CreateNN( filePath.Value );
            if ( filePathNN != null && data.tryUseLoadedFilePath )
                data.presenter.LoadVectorFromCachedFilePath( new SheetLoadInputG<NN<string>>(
                      filePathNN.Value,
                      data.useMulipagedViewer, data.page, data.tryLoadFirstPage, data.handler, data.viewType, data.pyre2dMode, data.isHalftone ),
                    cdeLink.cdeObj.nn, viewportUiSize );
            else
            {
                var loader = loaderCreator.Create();
                // The path handler goes on data.handler before that handler is wrapped in
                // CdeSheetSuccessHandler, whose own extra handler receives the version id and
                // label.
                data.handler.AddSuccessHandler( ( SheetFileLoadResult sheetFileRes ) => HandlePathReady( localToken, sheetFileRes.file ) );
                var handler2 = new CdeSheetSuccessHandler( data.handler );
                handler2.AddVersionSuccessHandler( ( string vdata, string vnum ) => HandleLastOnlineOrCachedVersionLoaded( localToken, vdata, vnum, data.tryLoadCdeVersionLabelOnFileLoad ) );
                data.presenter.LoadCdeVector( loader, data.useMulipagedViewer, data.page, data.tryLoadFirstPage, handler2, cdeLink.cdeObj, data.viewType, data.pyre2dMode, data.isHalftone, viewportUiSize );
            }
        }

        /// <summary>
        /// Unlike the sheet path, this always starts a new load and never reuses filePath. It
        /// passes false for the label flag, so images never trigger a separate label request.
        /// </summary>
        void ICdeFile.LoadImageIn( BaseImagePresenter presenter )
        {
            var handler = new ImageSuccessHandler();
            object localToken = versionToken;
            ( (IFileSuccessHandler)handler ).AddSuccessHandler( ( FileLoadResult fileRes ) => HandlePathReady( localToken, fileRes ) );
            var handler2 = new CdeImageSuccessHandler( handler );
            handler2.AddVersionSuccessHandler( ( string vdata, string vnum ) => HandleLastOnlineOrCachedVersionLoaded( localToken, vdata, vnum, false ) );
            var loader = loaderCreator.Create(); 
            presenter.LoadCde( loader, handler2, cdeLink.cdeObj );
        }

        /// <summary>
        /// Drops results whose token differs from the current one. For example, a load started for
        /// version A that finishes after SelectVersion has switched to B changes nothing.
        /// </summary>
        private void HandlePathReady( object localToken, FileLoadResult fileRes )
        {
            if ( localToken == versionToken )
            {
                filePath.Value = fileRes.path.nn;
                isOffline.Value = fileRes.isOffline;
                syncDate.Value = fileRes.syncDate;
            }
        }

        /// <summary>
        /// The token and path are reset only when the subclass reports success, so a failed
        /// selection keeps the current file and leaves pending loads valid.
        /// </summary>
        bool ICdeFile.SelectVersion( IRevisionItem revisionItem )
        {
            bool success = InnerSelectVersion( revisionItem );
            if ( success )
                HandleVersionChanged();
            return success;
        }
        protected abstract bool InnerSelectVersion( IRevisionItem revisionItem );


        /// <summary>
        /// Unlike SelectVersion, this always resets the token and path, because
        /// InnerSelectLastVersion reports no outcome.
        /// </summary>
        void ICdeFile.SelectLastVersion()
        {
            InnerSelectLastVersion();
            HandleVersionChanged();
        }
        protected abstract void InnerSelectLastVersion();

        /// <summary>
        /// A new token object invalidates every pending callback that captured the old one.
        /// Clearing filePath makes the next LoadVectorSheetIn fetch the file again instead of
        /// reusing the old one.
        /// </summary>
        private void HandleVersionChanged()
        {
            versionToken = new object();
            filePath.Value = null;
        }

        protected void SetVersionID( string versionId ) => versionIdProp.Value = versionId;

        /// <summary>
        /// Stores the loaded version and label. When the label is null and the caller asked for
        /// one, a separate label request starts; it captures the token again, so a version change
        /// during that request discards its answer.
        /// </summary>
        private void HandleLastOnlineOrCachedVersionLoaded( object localToken, string version, string versionLabel, bool tryLoadCdeVersionLabelOnFileLoad )
        {
            if ( localToken == versionToken )
            {
                lastOnlineOrCachedLoaded_versionId.Value = version;
                _versionLabel.Value = versionLabel;
                if ( _versionLabel.Value == null && tryLoadCdeVersionLabelOnFileLoad )
                {
                    var localToken2 = versionToken;
                    LoadVersionLabel( ( string label ) => HandleVersionLabelLoaded( localToken2, label ) );
                }
            }
        }

        private void HandleVersionLabelLoaded( object localToken2, string label )
        {
            // version wasn't changed while loading label
            if ( localToken2 == versionToken )
                _versionLabel.Value = label;
        }

        /// <summary>
        /// The default answers null at once, so without an override the label stays null after that
        /// request.
        /// </summary>
        protected virtual void LoadVersionLabel( Action<string> handler ) => handler?.Invoke( null );
        public abstract ICheckerIsVersionLast CreateVersionIsLastChecker();

        /// <summary>
        /// Copies only the loader creator and the current label. Paths, version ids, the token and
        /// the MAO state of this file stay as they are.
        /// </summary>
        protected void LoadValuesFrom( CdeHelper.FileBase otherFile )
        {
            this.loaderCreator = otherFile.loaderCreator;
            _versionLabel.Value = otherFile._versionLabel.Value;
        }


        /// <summary>
        /// Recomputed whenever either version id changes; the result is null while both ids are
        /// null, because GetVersionEvvirelGUID returns null for a null version.
        /// </summary>
        private void RefreshHistoryId_UI() => historyID_UI.Value = GetVersionEvvirelGUID( cdeLink, InitOrLoadedVersionId );

        /// <summary>
        /// The version id set through SetVersionID wins. The last loaded id is used only while that
        /// value is null.
        /// </summary>
        public string InitOrLoadedVersionId => versionIdProp.Value != null ? versionIdProp.Value : lastOnlineOrCachedLoaded_versionId.Value;

        public abstract RevisionStory.IRevisionsHolder CreateNewRevisionsHolder();

        /// <summary>
        /// The statistic is recorded after the subclass call returns, whatever that call showed.
        /// </summary>
        public void ShowInCdeGallery()
        {
            InnerShowInCdeGallery();
            Statistics.AddStat( StatActionType.OPEN_IN_CDE );
        }

        abstract public void InnerShowInCdeGallery();
    }

    /// <summary>
    /// Returns null for a null result, so callers can tell that there is no cached file. Otherwise
    /// the returned action replays the cached result to successHandler each time it is invoked.
    /// </summary>
    public static System.Action LoadFromCacheAction( FileLoadResult? loadRes, Action<FileLoadResult> successHandler )
    {
        if ( loadRes != null )
        {
            return () => successHandler?.Invoke( loadRes.Value );
        }
        return null;
    }

    /// <summary>
    /// One AuxData is created in the constructor and the same instance is passed on every ShowIn
    /// call.
    /// </summary>
    public class FileViewerCaller : IViewerCaller
    {
        private NN<ICdeFile> file;
        private EmbeddedShowType type;
        private AuxData auxData;
        private SheetViewType sheetViewType;

        public FileViewerCaller( NN<ICdeFile> file, EmbeddedShowType type, SheetViewType sheetViewType )
        {
            this.file = file;
            this.type = type;
            this.sheetViewType = sheetViewType;
            auxData = new AuxData();
        }

        public string DocumentName => file.nn.Name;

        /// <summary>
        /// Sheets always open at Page(0, 0). Any show type other than IMG, IMG_360 and SHEET is
        /// ignored silently.
        /// </summary>
        void IViewerCaller.ShowIn( IEmbeddedViewer viewer )
        {
            switch ( type )
            {
                case EmbeddedShowType.IMG:
                    viewer.OpenImg( file, false, auxData );
                    break;
                case EmbeddedShowType.IMG_360:
                    viewer.OpenImg( file, true, auxData );
                    break;
                case EmbeddedShowType.SHEET:
                    viewer.OpenSheet( file, new Page( 0, 0 ), auxData, sheetViewType );
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Returns null when no show type was found or when GeneralHelper.CreateNN gives null for
    /// cdeFile. The pattern variable lets the wrapped value be tested and used in a single
    /// expression.
    /// </summary>
    public static FileViewerCaller TryGetCdeViewerCaller(
        EmbeddedShowType? embeddedCdeType,
        ICdeFile cdeFile,
        SheetViewType sheetViewType )
    {
        if ( embeddedCdeType != null
            && GeneralHelper.CreateNN( cdeFile ) is var cdeFileNN
            && cdeFileNN != null )
        {
            return new FileViewerCaller( cdeFileNN.Value, embeddedCdeType.Value, sheetViewType );
        }
        return null;
    }

    /// <summary>
    /// Uses the item's own project revision when present, otherwise the sheet's revision from
    /// SheetsHelper. The CDE revision is null when the item has no CDE file.
    /// </summary>
    public static NN<Sheet2dViewerCaller> GetSheetViewerCaller( NN<Project.Sheet> sheet, RevisionItemStruct data, SheetViewType viewType )
    {
        NN<ralveto.db.ProjectRev> revNN = GeneralHelper.CreateNN( data.projRev )
            ?? SheetsHelper.GetRevisionNN( sheet );

        var cdeRev = TryCreateSheetCdeRevision( data.cdeFile );
        var sheetRevNN = GeneralHelper.CreateNN( new SheetRevision( sheet: sheet, dbRevision: revNN, cdeRev: cdeRev ) );
        var sheetViewerData = GeneralHelper.CreateNN( new Sheet2dViewerCaller( sheetRevNN.Value, viewType ) );

        return sheetViewerData.Value;
    }

    public static ISheetCdeRevision TryCreateSheetCdeRevision( ICdeFile cdeFile )
        => cdeFile == null
        ? null
        : new SheetCdeRevizion( cdeFile );

    /// <summary>
    /// Every event handler runs its action only while loaderGetter still returns this loader, so a
    /// caller that has moved on to another loader, or cleared it, gets no late UI calls. Offline,
    /// no-access and server-error events pass the retry action and any partial result to the
    /// loading UI together with resultHandler.
    /// </summary>
    public static ILoaderProcess GetFileLoader(
        Action<FileLoadResult> resultHandler,
        ILoader<ICdeFileResult> loadable,
        ICde cdeType,
        ILoadingUI loadingHandler,
        Func<ILoaderProcess> loaderGetter )
    {


        // sometimes, its possible that even though we hide our stuff, loader callback would be called before 
        // we abort loader.
        Action<ILoaderProcess, Action> ExecuteIfCurrentLoader = ( ILoaderProcess callerLoader, Action act ) => {
            if ( loaderGetter.Invoke() == callerLoader )
            {
                // A null action only logs a warning and nothing runs.
                if ( act != null )
                {
                    act.Invoke();
                }
                else
                    Debug.LogWarning( "Exception: [ExecuteIfCurrentLoader] null act" );
            }
        };

        var loader = new EmbeddedDocumentFileLoader<ICdeFileResult>( loadable );
        loader.OnLoading += () => ExecuteIfCurrentLoader( loader, () => loadingHandler.ShowLoadingState() );
        
        loader.OnSuccess += ( FileLoadResult loadRes ) => 
            ExecuteIfCurrentLoader( loader, () => 
                resultHandler( loadRes ) );
        loader.OnOffline += ( FileLoadResult? loadResP, Action retry ) =>
            ExecuteIfCurrentLoader( loader, () =>
                loadingHandler.HandleOffline( retry, loadResP, resultHandler ) );
        loader.OnBodyNull += () =>
            ExecuteIfCurrentLoader( loader, () =>
                loadingHandler.HandleBodyNull() );
        loader.OnNoAccess += ( FileLoadResult? loadResP, Action retry ) =>
            ExecuteIfCurrentLoader( loader, () =>
                loadingHandler.HandleNoAccess( retry, loadResP, resultHandler ) );
        {
            // With a CDE object, a no-login event opens a login view. Without one, the same event
            // is reported as an unexpected error.
            NN<ICde>? cdeTypeP = GeneralHelper.CreateNN( cdeType );
            if ( cdeTypeP != null )
            {
                loader.OnNoLogin += ( FileLoadResult? loadResP, Action retry ) =>
                    ExecuteIfCurrentLoader( loader, () =>
                    {
                        // Declared before onLoginDone so the lambda captures the variable and sees
                        // the view action assigned a few lines below. A failed login shows that
                        // same view again.
                        Action showLoginView = null;
                        // we don't really log in, we just try and retrieve a file, then check whether its there and treat its absence like a need to log in.
                        // so we execute retry function if login is successfull, and if its not , we return to the view.
                        var onLoginDone = new Action<bool>( ( bool loggedIn ) => {
                            if ( loggedIn )
                                ExecuteIfCurrentLoader( loader, retry );
                            else
                                ExecuteIfCurrentLoader( loader, showLoginView );
                        } );
                        // Shows the loading state, then asks the CDE to log in without forcing a
                        // new login. onLoginDone then retries the download on success.
                        var login = new Action(
                            () => {
                                loadingHandler.ShowLoadingState();
                                cdeTypeP.Value.nn.Login( onLoginDone, forceReLogin: false );
                            } );
                        showLoginView = () => loadingHandler.HandleNoLogin( cdeTypeP.Value, login, loadResP, resultHandler );
                        showLoginView();
                    } );
            }
            else
                loader.OnNoLogin += ( FileLoadResult? loadResP, Action retry ) =>
                    ExecuteIfCurrentLoader( loader, () => loadingHandler.HandleUnexpectedError( "Not logged in" ) );
        }
        loader.OnServerError += ( FileLoadResult? loadResP, Action retry ) =>
            ExecuteIfCurrentLoader( loader, () =>
                loadingHandler.HandleServerError( retry, loadResP, resultHandler ) );
        loader.OnUnknownError += ( string reason ) =>
            ExecuteIfCurrentLoader( loader, () =>
                loadingHandler.HandleUnexpectedError( reason ) );
        // Returned to the caller, whose loaderGetter must return this same instance for any
        // handler above to act.
        return loader;
    }

    /// <summary>
    /// Inserts the CDE's readable provider name into the not-logged-in message.
    /// </summary>
    public static string GetNotLoggedInText(NN<ICde> cde)
    {
        return String.Format( UserText.YouAreNotLoggedIn, cde.nn.ProviderReadable() );
    }

    /// <summary>
    /// The null-conditional read turns a missing cache entry into a null date instead of an
    /// exception.
    /// </summary>
    public static DateTime? GetSyncDate(Project.CDEsCache.FileExt fileExt)
    {
        return fileExt?.updated_at;
    }
}
