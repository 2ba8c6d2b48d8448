/*
 * Popup for choosing default stamp templates. Initialize receives the descriptors, and Show and
 * Hide change its visibility. OK and Cancel are raised as events, and SelectedTemplateDescriptors
 * exposes the current choice.
 */
using System;
using System.Collections.Generic;
using input2;

public interface ISelectDefaultStampPopupView : IToggleConsumer, IGestureHandlerProvider
{
    IReadOnlyList<StampTemplateDescriptor> SelectedTemplateDescriptors { get; }
    bool IsVisible { get; }

    void Initialize(IReadOnlyList<StampTemplateDescriptor> descriptors);
    void Show();
    void Hide();
    
    event Action OnOkClicked;
    event Action OnCancelClicked;
}
