/*
 * Holds the four cache-clearing choices for the clear-cache popup as evented booleans, grouped in
 * All, and re-raises a change of any of them through a single OnChanged event. Options turns the
 * current flags into a ClearCacheOptions value, so a caller reads it at the moment the user
 * confirms.
 */
using static amazon.lib.RevisionControl;
using System;
using amazon.lib;
using aux;

internal sealed class ClearCacheOptionsModel
{
    public event Action OnChanged;

    public readonly AllTrueProps All = new AllTrueProps();

    public readonly EventedProperty<bool> ModelsIssuesDocuments = new EventedProperty<bool>(true);

    public readonly EventedProperty<bool> OfflineAvailabilitySettings = new EventedProperty<bool>(false);

    public readonly EventedProperty<bool> Export2EvvirelSettings = new EventedProperty<bool>(false);

    public readonly EventedProperty<bool> CachedMetadata = new EventedProperty<bool>(false);

    public ClearCacheOptionsModel()
    {
        All.Add(ModelsIssuesDocuments);
        All.Add(OfflineAvailabilitySettings);
        All.Add(Export2EvvirelSettings);
        All.Add(CachedMetadata);

        ModelsIssuesDocuments.OnChanged += v => FireOnChanged();
        CachedMetadata.OnChanged += v => FireOnChanged();
        Export2EvvirelSettings.OnChanged += v => FireOnChanged();
        OfflineAvailabilitySettings.OnChanged += v => FireOnChanged();
    }

    /// <summary>
    /// Writes all four flags in turn; each write goes through that property's OnChanged
    /// subscription, so a listener may be notified once per flag.
    /// </summary>
    public void SetOptions(bool isActive)
    {
        ModelsIssuesDocuments.Value = isActive;
        CachedMetadata.Value = isActive;
        Export2EvvirelSettings.Value = isActive;
        OfflineAvailabilitySettings.Value = isActive;
    }

    public void Reset()
    {
        ModelsIssuesDocuments.Value = true;
        OfflineAvailabilitySettings.Value = false;
        Export2EvvirelSettings.Value = false;
        CachedMetadata.Value = false;
    }

    /// <summary>
    /// Built fresh on every read, so it reflects the flags at that moment. After Reset,
    /// ClearContent, ClearCDEsContent and both marker fields are true, ClearDB and ClearCDEsDB are
    /// false, and KeepExportSettings is true because it is the inverse of Export2EvvirelSettings.
    /// </summary>
    public ClearCacheOptions Options => new()
    {
        Delete = All.Value,

        ClearDB = CachedMetadata.Value,
        KeepExportSettings = !Export2EvvirelSettings.Value,
        ClearContent = ModelsIssuesDocuments.Value,

        ClearCDEsDB = OfflineAvailabilitySettings.Value,
        ClearCDEsContent = ModelsIssuesDocuments.Value,

        ClearMarkerssDB = ModelsIssuesDocuments.Value,
        ClearMarkesContent = ModelsIssuesDocuments.Value
    };

    private void FireOnChanged() => OnChanged?.Invoke();
}
