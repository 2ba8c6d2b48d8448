/*
 * Extends the simple filter view so that, when its text field loses focus holding text, the text
 * is recorded as a search statistic.
 */
using ui.text;
using vim;

public class ObjectsSearchImpl : SimpleFilterViewImpl
{
    protected override void Start()
    {
        base.Start();
        TextField.unFocusCallback += FieldWasUnfocusedHandler;
    }

    private void FieldWasUnfocusedHandler(TextControl field)
    {
        if (string.IsNullOrEmpty(field.Value))
        {
            return;
        }

        Statistics.AddStat(StatActionType._81, "request", field.Value);
    }

}
