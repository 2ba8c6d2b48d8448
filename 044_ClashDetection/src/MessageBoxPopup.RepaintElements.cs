// Written from its caller (MessageBoxPopup.Repaint) and the box's customization colours: lays a context out on
// the box. The header shows its caption, colour and icon by header type (none without a header), each decision
// button shows only when the context gives it, and the remember-choice toggle only when it has a title.
using Styles;

public sealed partial class MessageBoxPopup
{
    private void RepaintElements(MessageBoxContext context)
    {
        var type = context.HeaderContext?.Type;
        titleElement.Title = context.HeaderContext?.Caption ?? string.Empty;
        titleElement.LabelColor = TitleColor(type);
        iconElement.color = IconColor(type);
        iconElement.Image = HeaderIcon(type);

        RepaintButton(decision1Button, context.Button1);
        RepaintButton(decision2Button, context.Button2);
        RepaintButton(decision3Button, context.Button3);
        RepaintButton(decision4Button, context.Button4);

        var showRememberChoice = !string.IsNullOrEmpty(rememberChoiceParams.RememberChoiceTitle);
        rememberChoiceToggle.enabled = showRememberChoice;
        rememberChoiceLabel.enabled = showRememberChoice;
        rememberChoiceLabel.Title = rememberChoiceParams.RememberChoiceTitle;
    }

    private static void RepaintButton(ui.common.Element button, MessageBoxButton? context)
    {
        button.enabled = context.HasValue;
        if (context.HasValue)
            button.Title = context.Value.Caption;
    }
}
