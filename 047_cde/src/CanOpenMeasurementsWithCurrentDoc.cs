using System;
using static ralveto.Project;
using ralveto;

/// Helper value that supposed to be used to check if sheets of the appropriate type is currently open
public class CanOpenMeasurementsWithCurrentDoc : EventedProperty<bool>
{
    readonly Func<Sheet> currentDocGetter;

    public CanOpenMeasurementsWithCurrentDoc(Func<Sheet> currentDocGetter) {
        // Refresh also reruns whenever permissions change, so the value can flip without a
        // document change.
        aux.Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
        this.currentDocGetter = currentDocGetter;
    }
    public void OnDocumentChangeHandler() {
        Refresh();
    }
    private void Refresh() {
        var currentDoc = currentDocGetter?.Invoke();
        Sheet sheet = currentDoc is not null ? currentDoc : null;
        // A null getter or a null sheet gives false; otherwise true if the sheet has viewports or
        // the user may edit them.
        Value = sheet != null && (SheetsHelper.SheetHasViewportsOrCustomViewports(sheet) || SheetsHelper.HasActionRights(sheet, SheetsHelper.eSheetActions.EDIT_VIEWPORTS));
    }
}
