// Stand-in for the Oculus Avatar SDK types (part of the Oculus Integration package) that 044's
// OvrAvatarTypes.cs names: the loaded asset its callback carries and the material state its render
// parts hold. Nothing in the viewer loads avatars; the asset keeps its id only.
public class OvrAvatarAsset
{
    public ulong assetID;
}

/// <summary>A render part's material; the viewer reads none of it.</summary>
public struct ovrAvatarMaterialState
{
}
