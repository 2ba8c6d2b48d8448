/*
 * Holds the editable import settings for one scheduled publish and keeps them in step with an
 * ExportParams object. Setting SelectedImportType recomputes which option groups apply and queues
 * a rebuild of the advanced options on the UI context. Setting ExportParams copies its values into
 * the selected-value properties, and their setters write each value back into that same
 * ExportParams, so those selections only take effect while ExportParams is non-null. Validation
 * errors live in an ErrorsViewModel and are re-raised through INotifyDataErrorInfo with this
 * object as sender.
 */
namespace SharedGui.Scheduler.ViewModels
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Threading.Tasks;

    using vim;
    using vim.AppOp;

    using vimexp;

    using SharedGui.Data;
    using SharedGui.Extensions;
    using SharedGui.Helpers;
    using static SharedGui.Helpers.Textures;
    using SharedGui.ViewModels;

    public class ImportSettingsViewModel : BaseViewModel, INotifyDataErrorInfo
    {
        private readonly ErrorsViewModel _errorsVm;
        private ImportTypes _selectedImportType;
        private bool _supportsPointClouds;
        private string _pointCloudHelperText;
        private bool _supportsUnits;
        private bool _supportsTexturesSimple;
        private bool _supportsTexturesList;
        private bool _supportsLines;
        private bool _isReadOnly;
        private ExportParams _exportParams;
        private bool _exportTextures;
        private Units _selectedUnits;
        private TextureNames _selectedTextureName;
        private LinesExportMode _selectedLinesExportMode;
        private int _selectedPointCloudIndex;
        private bool _showAdvancedOptions;

        public bool IsSupportedVersion { get; init; } = true;

        public IEnumerable<Units> UnitsSource { get; } = Enum.GetValues(typeof(Units)).Cast<Units>();

        public IEnumerable<TextureNames> TexturesSource { get; } = Textures.Get();

        public IEnumerable<string> PointCloudNames { get; } = ExportSettingsData.PointCloudDistances.Values;

        public ObservableCollection<AdvancedPublishOptionViewModel> AdvancedOptions { get; } = new();

        public ImportSettingsViewModel()
        {
            // Forwarding the inner ErrorsChanged lets bindings that watch this object see errors
            // raised on the ErrorsViewModel, re-sent with this view model as sender.
            _errorsVm = new ErrorsViewModel(this);
            _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
        }

        public ImportTypes SelectedImportType
        {
            get
            {
                return _selectedImportType;
            }

            set
            {
                SetField(ref _selectedImportType, value);

                // Recomputes the Supports flags and helper text and queues a rebuild of
                // AdvancedOptions; this runs even when the assigned type equals the current one.
                SetState(value);
            }
        }

        public bool SupportsPointClouds
        {
            get
            {
                return _supportsPointClouds;
            }
            
            set
            {
                SetField(ref _supportsPointClouds, value);
            }
        }

        public string PointCloudHelperText
        {
            get
            {
                return _pointCloudHelperText;
            }

            set
            {
                SetField(ref _pointCloudHelperText, value);
            }
        }

        public bool SupportsUnits
        {
            get
            {
                return _supportsUnits;
            }

            set
            {
                SetField(ref _supportsUnits, value);
            }
        }

        public bool SupportsTexturesSimple
        {
            get
            {
                return _supportsTexturesSimple;
            }

            set
            {
                SetField(ref _supportsTexturesSimple, value);
            }
        }

        public bool SupportsTexturesList
        {
            get
            {
                return _supportsTexturesList;
            }

            set
            {
                SetField(ref _supportsTexturesList, value);
            }
        }

        public bool SupportsLines
        {
            get
            {
                return _supportsLines;
            }

            set
            {
                SetField(ref _supportsLines, value);
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }

            set
            {
                SetField(ref _isReadOnly, value);
            }
        }

        public ExportParams ExportParams
        {
            get
            {
                return _exportParams;
            }

            set
            {
                SetField(ref _exportParams, value);

                // Pushes the new parameters into the selected-value properties; a null value
                // returns early and leaves them at their previous values.
                SetState(value);
            }
        }

        public bool ExportTextures
        {
            get
            {
                return _exportTextures;
            }
            
            set
            {
                // Without parameters there is nothing to write to, so the assignment is dropped
                // and the getter keeps returning the old value.
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _exportTextures, value);
                // SelectedTextureName also writes render_appearance, so whichever of the two
                // setters runs last decides the flag.
                ExportParams.render_appearance = value;
            }
        }

        public Units SelectedUnits
        {
            get
            {
                return _selectedUnits;
            }

            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _selectedUnits, value);
                // Stored as the integer value of the enum; SetState reads it back with the reverse
                // cast.
                ExportParams.units = (int)value;
            }
        }

        public TextureNames SelectedTextureName
        {
            get
            {
                return _selectedTextureName;
            }

            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _selectedTextureName, value);
                // Any choice other than Nothing turns appearance rendering on, and only
                // ReflectionColorTransparency sets UseRevitTransparency. For example,
                // ReflectionColor gives render_appearance true with the flag cleared, and Nothing
                // gives false with the flag cleared.
                ExportParams.render_appearance = TextureNames.Nothing.CompareTo(value) != 0;
                if (TextureNames.ReflectionColorTransparency.CompareTo(value) == 0)
                {
                    ExportParams.exportFlags |= ExportParams.ExportFlags.UseRevitTransparency;
                }
                else
                {
                    ExportParams.exportFlags &= ~ExportParams.ExportFlags.UseRevitTransparency;
                }
            }
        }

        public LinesExportMode SelectedLinesExportMode
        {
            get
            {
                return _selectedLinesExportMode;
            }
            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _selectedLinesExportMode, value);
                ExportParams.LinesExportMode = value;
            }
        }

        public int SelectedPointCloudIndex
        {
            get
            {
                return _selectedPointCloudIndex;
            }

            set
            {
                if (ExportParams == null)
                {
                    return;
                }

                SetField(ref _selectedPointCloudIndex, value);
                // The index is turned back into a distance with PointCloudDistance.GetByIndex, so
                // ExportParams holds the distance of the chosen slot.
                ExportParams.pointCloudDistance = PointCloudDistance.GetByIndex(value);
            }
        }

        public bool ShowAdvancedOptions
        {
            get
            {
                return _showAdvancedOptions;
            }

            set
            {
                SetField(ref _showAdvancedOptions, value);
            }
        }

        public bool HasErrors => _errorsVm.HasErrors;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public void ClearErrors()
        {
            _errorsVm.Clear();
        }

        public IEnumerable GetErrors(string propertyName)
        {
            return _errorsVm.GetErrors(propertyName);
        }
        
        /// <summary>
        /// Compares the import type, the export parameters and the five Supports flags. IsReadOnly,
        /// ShowAdvancedOptions, the helper text and the selected values are not compared
        /// separately; the selected values are written into ExportParams, so comparing the
        /// parameters covers them.
        /// </summary>
        public bool IsSameAs(ImportSettingsViewModel other)
        {
            if (other == null)
            {
                return false;
            }

            // An instance of a derived type never matches a base-type instance, and the reverse
            // also holds.
            if (GetType() != other.GetType())
            {
                return false;
            }

            if (this == other)
            {
                return true;
            }

            return _selectedImportType == other._selectedImportType
                   && ExportParams.Equals(_exportParams, other._exportParams)
                   && _supportsUnits == other._supportsUnits
                   && _supportsLines == other._supportsLines
                   && _supportsPointClouds == other._supportsPointClouds
                   && _supportsTexturesList == other._supportsTexturesList
                   && _supportsTexturesSimple == other._supportsTexturesSimple;
        }

        /// <summary>
        /// Loads stored and project options into the current ExportParams in place and does nothing
        /// while ExportParams is null. The explicit SetState call afterwards refreshes the selected
        /// properties, because the ExportParams setter is not involved.
        /// </summary>
        public void SetPersistentAndProjectOptions(ralveto.ProjectReference reference, string cadExternalUUid, bool reinitialize)
        {
            ExportParams? exportParams = ExportParams;
            if (exportParams == null)
            {
                return;
            }

            exportParams.RetrievePersistentAndProjectOptions(reference, cadExternalUUid, reinitialize);
            SetState(_exportParams);
        }

        public void SetAdvancedOptionValue(AdvancedPublishOptionViewModel option, bool value)
        {
            option.SetAdvancedOptionValue(ExportParams, value);
        }

        private async Task SetAdvancedPublishOptions()
        {
            // Resumes on the UI synchronization context before touching the bound AdvancedOptions
            // collection, because SetState starts this method through Task.Run on a pool thread.
            await AsyncUtil.SynchronizationContextUI;

            var hostAppId = ImportTypesConverter.GetHostAppIdByImportType(SelectedImportType);

            AdvancedOptions.Clear();
            // The list is emptied and hidden first, so a host app without an entry ends with no
            // advanced options shown. A host app whose entry is an empty list still sets
            // ShowAdvancedOptions to true.
            ShowAdvancedOptions = false;
            
            if (!AdvancedPublishOptions.AdvancedImportOptionsByHostAppId.TryGetValue(hostAppId, out var options))
            {
                return;
            }

            ShowAdvancedOptions = true;
            
            foreach (var option in options)
            {
                // Each option view model receives the ExportParams that is current at rebuild
                // time.
                AdvancedOptions.Add(new AdvancedPublishOptionViewModel(option, ExportParams));
            }
        }

        private void SetState(ImportTypes selectedType)
        {
            SupportsUnits = PublishOptions.IsPublishOptionAvailable(selectedType, PublishOptions.SpecifyUnits);
            var supportsTexturesTyped = PublishOptions.IsPublishOptionAvailable(selectedType, PublishOptions.PublishTextures);
            var supportsTexturesQuality = PublishOptions.IsPublishOptionAvailable(selectedType, PublishOptions.TexturesQuality);

            // The list control takes precedence over the simple one. If texture publishing and
            // texture quality are both available, Simple is false and List is true; if only
            // publishing is available, Simple is true and List is false.
            SupportsTexturesSimple = supportsTexturesTyped && !supportsTexturesQuality;
            SupportsTexturesList = supportsTexturesQuality;
            SupportsLines = PublishOptions.IsPublishOptionAvailable(selectedType, PublishOptions.LinesExportMode);
            SupportsPointClouds = PublishOptions.IsPublishOptionAvailable(selectedType, PublishOptions.PointCloudQuality);
            // Only PointCloudModel gets helper text; any other type clears it to null.
            PointCloudHelperText = selectedType == ImportTypes.PointCloudModel ? PellaTia.Resources.Scheduler_PublishSettings_PointCloudImportComboBoxHelperText : null;

            // Started without awaiting, so the setter returns before AdvancedOptions is rebuilt.
            Task.Run(SetAdvancedPublishOptions);
        }

        private void SetState(ExportParams exportParams)
        {
            if (exportParams == null)
            {
                return;
            }

            // Each assignment below goes through a setter that writes the value back into the same
            // parameters object, so every field is read and then rewritten.
            SelectedUnits = (Units)exportParams.units;
            // ExportTextures is set before the texture name, so the name comes from the loaded
            // render_appearance. For example, render_appearance true with UseRevitTransparency set
            // yields ReflectionColorTransparency. The name's setter then rewrites both flags to
            // match.
            ExportTextures = exportParams.render_appearance;
            if (ExportTextures)
            {
                SelectedTextureName = exportParams.exportFlags.HasFlag(ExportParams.ExportFlags.UseRevitTransparency)
                                      ? TextureNames.ReflectionColorTransparency
                                      : TextureNames.ReflectionColor;
            }
            else
            {
                SelectedTextureName = TextureNames.Nothing;
            }

            // A null LinesExportMode becomes the enum default, and the setter writes that default
            // back, so the parameters no longer hold null afterwards.
            SelectedLinesExportMode = exportParams.LinesExportMode.GetValueOrDefault();
            // The stored distance is mapped to its closest index. The index setter then replaces
            // pointCloudDistance with GetByIndex of that index, snapping the distance to that
            // slot.
            SelectedPointCloudIndex = PointCloudDistance.GetClosestDistanceIndex(exportParams.pointCloudDistance);
        }

        private void ErrorsVm_OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            ErrorsChanged?.Invoke(this, e);
        }
    }
}
