/// <summary>
/// Exposes whether the provider is active, plus its IGestureHandler2 named uiBlockers.
/// </summary>
public interface IGestureHandlerProvider
{
    bool IsActive { get; }
    IGestureHandler2 uiBlockers { get; }
}
