
/// <summary>
/// Contract for avatar parts that must react once their assets have finished loading.
/// </summary>
public interface IAvatarPart
{
    void OnAssetsLoaded();
}
