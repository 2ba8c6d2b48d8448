/*
 * Holds the cache and download preferences as eleven evented properties that mirror one
 * LoadFullCahceAndGCSettings record stored in the working-folder database. The constructor
 * combines all eleven properties into a single change signal and then loads the stored values.
 * From then on, any property change writes the whole record back. Apply detaches the change
 * handler while it copies values in, so loading does not write the record back. Reset takes the
 * stored record, applies its defaults, shows those values and writes them once.
 */
using System;
using aux;
using vim;

namespace ui7.preferences
{
    public class CachePreferencesModel
    {
        /// <summary>
        /// Shared instance; its constructor runs ReadSettings, so the first access reads the
        /// database.
        /// </summary>
        public static CachePreferencesModel Instance => LSingleton<CachePreferencesModel>.Instance;
        /// <summary>
        /// Only this property's change event is used, and the Boolean it carries is ignored.
        /// </summary>
        private readonly IGetEventedProperty<Boolean> _anyChangesProperty;

        public EventedProperty<Boolean>                   DownloadContents             = new EventedProperty<Boolean>();
        public EventedProperty<LoadFullCahceAndGCSettings.CDE.IssueFilterEnum> IssuesOfDownloadsAttachments = new EventedProperty<LoadFullCahceAndGCSettings.CDE.IssueFilterEnum>();
        /// <summary>
        /// Each numeric field is an EventedPropertyWithLimits built with the same arguments (0, 0,
        /// 999).
        /// </summary>
        public EventedProperty<Int32>                     MaxSizeOfAttachment          = new EventedPropertyWithLimits<Int32>(0, 0, 999);
        public EventedProperty<Boolean>                   UseCacheSizePerProjectLimit  = new EventedProperty<Boolean>();
        public EventedProperty<Int32>                     CacheSizePerProject          = new EventedPropertyWithLimits<Int32>(0, 0, 999);
        public EventedProperty<Boolean>                   CleanWhenSizeGreater         = new EventedProperty<Boolean>();
        public EventedProperty<Int32>                     CleanSizeLimit               = new EventedPropertyWithLimits<Int32>(0, 0, 999);
        public EventedProperty<Boolean>                   CleanAfterLastOpen           = new EventedProperty<Boolean>();
        public EventedProperty<Int32>                     LastOpenDaysPassedLimit      = new EventedPropertyWithLimits<Int32>(0, 0, 999);
        public EventedProperty<Boolean>                   CleanAfterLastSync           = new EventedProperty<Boolean>();
        public EventedProperty<Int32>                     LastSyncDaysPassedLimit      = new EventedPropertyWithLimits<Int32>(0, 0, 999);

        public CachePreferencesModel() {
            // Every field feeds the signal, so a change to any of them triggers a full write. The
            // combining order does not matter because WriteSettings reads all fields.
            _anyChangesProperty = DownloadContents
                .CombineWithFirst(IssuesOfDownloadsAttachments)
                .CombineWithFirst(UseCacheSizePerProjectLimit)
                .CombineWithFirst(MaxSizeOfAttachment)
                .CombineWithFirst(CacheSizePerProject)
                .CombineWithFirst(CleanWhenSizeGreater)
                .CombineWithFirst(CleanSizeLimit)
                .CombineWithFirst(CleanAfterLastOpen)
                .CombineWithFirst(LastOpenDaysPassedLimit)
                .CombineWithFirst(CleanAfterLastSync)
                .CombineWithFirst(LastSyncDaysPassedLimit);
            // The handler is attached before ReadSettings, but Apply detaches it for the load, so
            // construction does not write to the database.
            _anyChangesProperty.OnChanged += OnAnyPropertyChanged;
            ReadSettings();
        }

        private void OnAnyPropertyChanged(Boolean _) => WriteSettings();

        /// <summary>
        /// Apply reattaches the handler only after it has assigned the values, so the defaults
        /// would not be saved without the explicit WriteSettings call.
        /// </summary>
        public void Reset() {
            var loadFullCache = ralveto.WorkingFolderDB.ReadLoadFullCahceAndGCSettings();
            loadFullCache.SetDefaults();
            Apply(loadFullCache);
            WriteSettings();
        }

        private void ReadSettings() {
            var loadFullCache = ralveto.WorkingFolderDB.ReadLoadFullCahceAndGCSettings();
            Apply(loadFullCache);
        }

        /// <summary>
        /// Detaching first means up to eleven assignments cause no intermediate writes that mix new
        /// and old values.
        /// </summary>
        private void Apply(LoadFullCahceAndGCSettings settings) {
            _anyChangesProperty.OnChanged -= OnAnyPropertyChanged;
            
            // True only when loading is on and unloading is off. For example, Load true with
            // Unload true gives false. GetDbSetting always writes the two flags as opposites.
            DownloadContents.Value             = settings.LoadClosedIssuesContent && !settings.UnloadClosedIssuesContent;
            // Filter values that are not in the enum fall back to None.
            IssuesOfDownloadsAttachments.Value = EnumUtil.FromInt(settings.cde.IssueFilter, LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.None);
            MaxSizeOfAttachment.Value          = settings.cde.IssueMaxFileSizeMB;
            UseCacheSizePerProjectLimit.Value  = settings.cde.EnableMaxTempSize;
            CacheSizePerProject.Value          = settings.cde.MaxTempSizeMB;
            CleanWhenSizeGreater.Value         = settings.cde.EnableMaxFileSize;
            CleanSizeLimit.Value               = settings.cde.MaxFileSizeMB;
            CleanAfterLastOpen.Value           = settings.cde.EnableRemoveDocsByLastOpeningDate;
            LastOpenDaysPassedLimit.Value      = settings.cde.RemoveDocsByLastOpeningDateAfterDays;
            CleanAfterLastSync.Value           = settings.cde.EnableRemoveDocsByLastSyncDate;
            LastSyncDaysPassedLimit.Value      = settings.cde.RemoveDocsByLastSyncDateAfterDays;
            
            _anyChangesProperty.OnChanged += OnAnyPropertyChanged;
        }
        
        /// <summary>
        /// Starts from a new record with defaults, so any record field not mirrored here is written
        /// with its default value, not the stored one.
        /// </summary>
        private LoadFullCahceAndGCSettings GetDbSetting() {
            var loadFullCache = new LoadFullCahceAndGCSettings();
            loadFullCache.SetDefaults();
            loadFullCache.LoadClosedIssuesContent           = DownloadContents.Value;
            loadFullCache.UnloadClosedIssuesContent         = !DownloadContents.Value;
            // Stores the enum as its integer, which is the reverse of the FromInt call in Apply.
            loadFullCache.cde.IssueFilter                   = (Int32)IssuesOfDownloadsAttachments.Value;
            loadFullCache.cde.IssueMaxFileSizeMB            = MaxSizeOfAttachment.Value;
            loadFullCache.cde.EnableMaxFileSize             = CleanWhenSizeGreater.Value;
            loadFullCache.cde.MaxFileSizeMB                 = CleanSizeLimit.Value;
            loadFullCache.cde.EnableMaxTempSize             = UseCacheSizePerProjectLimit.Value;
            loadFullCache.cde.MaxTempSizeMB                 = CacheSizePerProject.Value;
            loadFullCache.cde.EnableRemoveDocsByLastOpeningDate = CleanAfterLastOpen.Value;
            loadFullCache.cde.RemoveDocsByLastOpeningDateAfterDays = LastOpenDaysPassedLimit.Value;
            loadFullCache.cde.EnableRemoveDocsByLastSyncDate = CleanAfterLastSync.Value;
            loadFullCache.cde.RemoveDocsByLastSyncDateAfterDays = LastSyncDaysPassedLimit.Value;
            return loadFullCache;
        }

        /// <summary>
        /// A failed write is only logged as a localized error. The properties keep the user's
        /// values, so the UI and the database can differ until the next successful write.
        /// </summary>
        private void WriteSettings() {
            var result = ralveto.WorkingFolderDB.WriteLoadFullCahceAndGCSettings(GetDbSetting());
            if (!result.IsOk) {
                String msg = SkipContextBase.GetReason(result, String.Empty);
                Trace.Error(String.Format(UserText.GetLocalizedString("Failed to write settings: {0}"), msg));
            }
        }
    }
}
