/*
 * A TextControl that forces single-line mode after base initialisation.
 */
using ui.text;



public class OnelineFieldNotAcceptEnter : TextControl
{
    protected override void Awake ()
    {
        base.Awake ();
        this.multiline = false;
    }
}
