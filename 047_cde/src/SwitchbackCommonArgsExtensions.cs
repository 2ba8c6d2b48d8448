// Written from its callers (044 SwitchbackCads' fallback when the switchback link's transform is invalid):
// the camera and the section cuts taken from the viewer's world into the linked file's coordinates by the
// scene's unit transform (fromWorld, as UnitTransform's converters name it).
public static class SwitchbackCommonArgsExtensions
{
    public static void ConvertPositioning(this ref vim.Switchback.CommonArgs args, vim.UnitTransform unitTransform)
    {
        var camera = args.Camera;
        if (camera != null)
        {
            camera.Position = unitTransform.PointConvert(camera.Position, true);
            camera.Forward = unitTransform.VectorConvert(camera.Forward, true).Normalise();
            camera.Up = unitTransform.NormalConvert(camera.Up, true);
            if (camera.HasTarget)
                camera.Target = unitTransform.PointConvert(camera.Target, true);
        }
        if (args.SectionCuts != null)
            for (int i = 0; i < args.SectionCuts.Count; i++)
                args.SectionCuts[i] = unitTransform.PlaneConvert(args.SectionCuts[i], true);
    }
}
