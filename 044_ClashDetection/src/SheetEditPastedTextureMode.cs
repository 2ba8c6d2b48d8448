/*
 * Runs the sheet sub-mode in which the markup editor edits a texture pasted into chat. The texture
 * has a matte background and no existing markups or screenshot properties. The editor's results
 * are relayed to OnDone and OnCancel, and isHalftoneAllowed follows the editor's halftone flag
 * while the mode is active. Exit clears the events, unsubscribes, re-reads the flag and closes the
 * editor.
 */
using aux;
using Chat;
using issue;
using create = markup.create;
using System;

public class SheetEditPastedTextureMode : SheetModeBase
{
    public struct Input
    {
        public ChatPastedTextureData pasteData;
        /// <summary>
        /// The constructor always sets this to false; a caller changes it by assigning the field
        /// afterwards, and it goes to the editor unchanged.
        /// </summary>
        public bool DeleteAttachOnCancel;

        public Input(ChatPastedTextureData pasteData)
        {
            this.pasteData = pasteData;
            DeleteAttachOnCancel = false;
        }
    }
    public override bool CanCreateIssueFromThisMode => false;

    public event Action OnCancel;
    public event Action<create.ReturnData> OnDone;

    public SheetEditPastedTextureMode(SheetFullscreenLogic.SharedData shared, Input input) : base(shared)
    {
        // The events are looked up when invoked, so handlers added later still fire and Exit's
        // nulling stops relays.
        Action<create.ReturnData> OnMarkupCreated = (returnData) => OnDone?.Invoke(returnData); ;
        Action OnMarkupCanceled = () => OnCancel?.Invoke();

        var data = new create.OpenData(create.OpenData.Mode.eEDIT, OnMarkupCreated, OnMarkupCanceled);

        data.SetTexturePart(new TextureInfo(input.pasteData.texture, BackgroundType.Matte), null, null, true);
        data.DeleteAttachOnCancel = input.DeleteAttachOnCancel;
        data.CustomVectorDocumentViewportUIRect = shared.CustomVectorDocumentViewportUIRect;
        LSingleton<MarkupEditor>.Instance.Open(data);
        // Initial sync of the halftone flag, done before subscribing to its changes.
        RefreshHalftoneAvailability();
        Subscribe();
    }

    public override void Exit()
    {
        OnDone = null;
        OnCancel = null;
        Unsubscribe();
        RefreshHalftoneAvailability();
        LSingleton<MarkupEditor>.Instance.Close();
    }

    protected override void Subscribe()
    {
        base.Subscribe();
        LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged += RefreshHalftoneAvailability;
    }
    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged -= RefreshHalftoneAvailability;
    }

    void RefreshHalftoneAvailability()
    {
        var availability = LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.Value;
        RefreshHalftoneAvailability(availability);
    }

    void RefreshHalftoneAvailability(bool available) => isHalftoneAllowed.Value = available;
}
