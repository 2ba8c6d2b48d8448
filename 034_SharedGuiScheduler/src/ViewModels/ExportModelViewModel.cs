/*
 * An editable view model for the source model of an export. It tracks the chosen Model, a link
 * flag, a read-only flag and the host CAD id, and validates that the chosen model exists. Setting
 * SourceModel recomputes its error and raises change notices for the derived name, path and
 * existence properties. Unlinking clears the model, drops the link flag and raises Unlinked.
 * Warning texts come from resources: AutoCAD gets its own wording, and other hosts get a CAD name
 * or family inserted.
 */
using System;
using System.Collections;
using System.ComponentModel;
using PellaTia;
using ralveto.DataModels;
using SharedGui.ViewModels;
using vim;

namespace SharedGui.Scheduler.ViewModels;

public class ExportModelViewModel : BaseViewModel, INotifyDataErrorInfo
{
    private readonly ErrorsViewModel _errorsVm;
    private Model? _sourceModel;
    private bool _isLinked;
    private bool _isReadOnly;

    public ExportModelViewModel()
    {
        _errorsVm = new ErrorsViewModel(this);
        _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
    }

    #region INotifyDataErrorInfo

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    #endregion
    
    public event EventHandler? Unlinked;

    public bool IsSupportedVersion { get; init; } = true;
    public HostApp.Id CadId { get; init; }
    public string UnlinkWarningMessage => GetUnlinkMessage();
    public bool HasErrors => _errorsVm.HasErrors;
    /// <summary>
    /// Both flags read false when no model is set.
    /// </summary>
    public bool SourceModelExists => SourceModel?.Exists() ?? false;
    public bool SourceModelIsLocal => SourceModel?.IsLocal() ?? false;

    public Model? SourceModel
    {
        get => _sourceModel;
        set
        {
            // Errors for both names are cleared first. A non-null model whose Exists() returns
            // false puts the not-found message on ModelName, so the error shows against the
            // displayed name. A null model adds no error.
            _errorsVm.ClearErrors(nameof(SourceModel));
            _errorsVm.ClearErrors(nameof(ModelName));
            if (value?.Exists() == false)
                _errorsVm.AddError(GetModelIsNotFoundMessage(), nameof(ModelName));
            
            SetField(ref _sourceModel, value);
            // ModelName, ModelPath and the two flags are computed from SourceModel, so they must
            // be announced by hand after it changes.
            OnPropertyChanged(nameof(ModelName));
            OnPropertyChanged(nameof(ModelPath));
            OnPropertyChanged(nameof(SourceModelExists));
            OnPropertyChanged(nameof(SourceModelIsLocal));
        }
    }

    public string ModelName => SourceModel?.ModelName ?? string.Empty;

    public string? ModelPath => SourceModel?.FilePath;

    public bool IsLinked
    {
        get => _isLinked;
        set
        {
            SetField(ref _isLinked, value);
            // Also announces SourceModel, so its bindings refresh whenever the link state flips.
            OnPropertyChanged(nameof(SourceModel));
        }
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetField(ref _isReadOnly, value);
    }

    public void ClearErrors()
    {
        _errorsVm.Clear();
    }

    public IEnumerable GetErrors(string? propertyName)
    {
        return _errorsVm.GetErrors(propertyName);
    }

    /// <summary>
    /// Does not re-validate. Errors come only from the last SourceModel assignment, so a model
    /// deleted after that still reads as valid.
    /// </summary>
    public bool IsValid()
    {
        return !HasErrors;
    }

    /// <summary>
    /// Clearing SourceModel first also clears its errors. Unlinked is raised last, so its handlers
    /// see an empty, unlinked state.
    /// </summary>
    public void UnlinkSourceModel()
    {
        SourceModel = null;
        IsLinked = false;
        Unlinked?.Invoke(this, EventArgs.Empty);
    }

    public bool IsSameAs(ExportModelViewModel? other)
    {
        if (other is null)
            return false;

        if (GetType() != other.GetType())
            return false;

        if (ReferenceEquals(this, other))
            return true;

        // The model is compared with Equals, together with the link flag and the CAD id;
        // IsReadOnly is ignored.
        return Equals(SourceModel, other.SourceModel)
               && IsLinked == other.IsLinked
               && CadId == other.CadId;
    }

    /// <summary>
    /// Prefers the model's own public id, then one derived from its full id, then the official CAD
    /// name from CadId alone. A null model therefore still yields a name.
    /// </summary>
    private string CadPublicId
    {
        get
        {
            if (!string.IsNullOrEmpty(SourceModel?.CadPublicId))
                return SourceModel!.CadPublicId;

            return !string.IsNullOrEmpty(SourceModel?.CadFullId) 
                ? HostApp.GetPublicId(SourceModel.CadFullId!, CadId) 
                : HostApp.IdToCadOfficialName(CadId);
        }
    }

    /// <summary>
    /// Uses the same fallback chain as CadPublicId but ends in it. For example, a model with
    /// neither a family nor a full id ends up with its public id, or with the official CAD name.
    /// </summary>
    private string CadFamily
    {
        get
        {
            if (!string.IsNullOrEmpty(SourceModel?.CadFamily))
                return SourceModel!.CadFamily;

            return !string.IsNullOrEmpty(SourceModel?.CadFullId) 
                ? HostApp.GetFamilyName(SourceModel.CadFullId!, CadId) 
                : CadPublicId;
        }
    }

    private string GetUnlinkMessage()
    {
        string message;
        if (CadId == HostApp.Id.Autocad)
            message = Resources.Scheduler_ExportModel_ImportModelIsUnlinkedWarning_AutoCAD_Message;
        else
            message = string.Format(
                Resources.Scheduler_ExportModel_ImportModelIsUnlinkedWarning_Message,
                CadFamily);

        return message;
    }
    
    private string GetModelIsNotFoundMessage()
    {
        string message;
        if (CadId == HostApp.Id.Autocad)
            message = Resources.Scheduler_ExportModel_ImportModelIsNotFoundWarning_AutoCAD;
        else
            message = string.Format(
                Resources.Scheduler_ExportModel_ImportModelIsNotFoundWarning,
                CadPublicId);

        return message;
    }
    
    /// <summary>
    /// Besides re-raising with this as sender, it announces HasErrors, since that property is
    /// computed from the errors store and raises no notice of its own.
    /// </summary>
    private void ErrorsVm_OnErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        ErrorsChanged?.Invoke(this, e);
        OnPropertyChanged(nameof(HasErrors));
    }
}
