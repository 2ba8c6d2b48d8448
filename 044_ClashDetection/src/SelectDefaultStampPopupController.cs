/*
 * Shows a popup for choosing stamp templates and returns the choice as an awaitable result.
 * ShowPopupAsync switches to the UI context, fills the view with templates sorted for the user's
 * server region and language, and then waits on a completion source. The view's OK and Cancel
 * events settle that source, and so does cancellation of the project guard token. OK yields
 * Success with the selected descriptors, and every other outcome yields Canceled with null. The
 * popup is hidden only after the wait ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using vim.AppOp;

public sealed class SelectDefaultStampPopupController
{
    private TaskCompletionSource<(Result result, IReadOnlyList<StampTemplateDescriptor> templates)> _requestTemplatesCompletion;
    private ISelectDefaultStampPopupView View => Singleton<SelectDefaultStampPopupView>.Instance;
    private System.Threading.CancellationTokenSource _requestTemplatesCancellationSource;
    
    public IGestureHandler2 GetureHandlerProxy => new DynamicUiGestureHandlerProxy<SelectDefaultStampPopupView>();

    public static SelectDefaultStampPopupController Instance => LSingleton<SelectDefaultStampPopupController>.Instance;

    public SelectDefaultStampPopupController()
    {
        // OK reads the view's selection at the moment of the click, so items toggled before then
        // are included.
        View.OnOkClicked += () => SetRequestCompletion(canceled: false);
        View.OnCancelClicked += () => SetRequestCompletion(canceled: true);
    }
    
    private void ShowPopup()
    {
        var serverRegion = vim.UserInfo.CurrentUser.ServerRegion.id;
        var lang = SettingsService.Instance.CurrentSettings.CurrentLanguage.Value;
        var descriptors = StampTemplateDescriptor.GetSortedTemplateDescriptors(serverRegion, lang);
        View.Initialize(descriptors);
        View.Show();
    }

    private void HidePopup()
    {
        View.Hide();
    }

    public async Task<(Result result, IReadOnlyList<StampTemplateDescriptor> templates)> ShowPopupAsync()
    {
        await AsyncUtil.SynchronizationContextUI;
        ShowPopup();
        var result = await RequestTemplatesAsync();
        HidePopup();
        return result;
    }
    
    private void SetRequestCompletion(bool canceled)
    {
        if (!canceled)
        {
            // SelectedTemplateDescriptors builds a new list from the items toggled on right now.
            var result = (Result.Success, View.SelectedTemplateDescriptors);
            _requestTemplatesCompletion?.SetResult(result);
        }
        else
        {
            // A canceled task makes the await in RequestTemplatesAsync throw, and its catch turns
            // that into the Canceled result.
            _requestTemplatesCompletion?.SetCanceled();
        }
    }

    private async Task<(Result result, IReadOnlyList<StampTemplateDescriptor> templates)> RequestTemplatesAsync()
    {
        try
        {
            // Disposes any source left from an earlier request before linking a new one to the
            // project guard token.
            _requestTemplatesCancellationSource?.Dispose();
            _requestTemplatesCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(vim.UserInfo.Project.Guard.Token);
            // The completion source exists first: if the token is already canceled the callback
            // runs at once and cancels this request.
            _requestTemplatesCompletion = new TaskCompletionSource<(Result result, IReadOnlyList<StampTemplateDescriptor> templates)>();
            var cancellationRegistration = _requestTemplatesCancellationSource.Token.Register(() => SetRequestCompletion(true));
            
            try
            {
                var result = await _requestTemplatesCompletion.Task;
                return result;
            }
            finally
            {
                // The registration is disposed before returning, so a later cancellation of the
                // project token cannot reach a source that is already settled.
                await cancellationRegistration.DisposeAsync();
            }
        }
        catch
        {
            var cancel = (Result.Canceled, (IReadOnlyList<StampTemplateDescriptor>)null);
            return cancel;
        }
        finally
        {
            // Nulled after disposal so the next request starts with a new linked source.
            _requestTemplatesCancellationSource?.Dispose();
            _requestTemplatesCancellationSource = null;
        }
    }
}
