/*
 * Exposes the LocalizationImpl singleton as a property, set once Start runs.
 */
using Localization;

public sealed class LocalizationTest : UnityEngine.MonoBehaviour
{
    public LocalizationImpl Localization { get; private set; }

    void Start()
    {
        Localization = LocalizationImpl.Instance;
    }
}
