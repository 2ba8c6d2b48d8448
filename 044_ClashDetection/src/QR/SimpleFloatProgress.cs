// Written from its caller (QrCodesPdfExportHandler): a progress sink that keeps the last fraction the
// PDF writer reported, for the waiting loop to pass on to the progress screen.
public class SimpleFloatProgress : System.IProgress<float>
{
    private volatile float value;

    public float Value => value;

    public void Report(float value) => this.value = value;
}
