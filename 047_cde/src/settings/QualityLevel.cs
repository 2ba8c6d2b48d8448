namespace settings
{
    public enum QualityLevel
    {
        /// <summary>
        /// Mirrors Unity's QualityLevel values, so casts between the two enums keep the level.
        /// </summary>
        Fastest = UnityEngine.QualityLevel.Fastest,
        Fast = UnityEngine.QualityLevel.Fast,
        Simple = UnityEngine.QualityLevel.Simple,
        Good = UnityEngine.QualityLevel.Good,
        Beautiful = UnityEngine.QualityLevel.Beautiful,
        Fantastic = UnityEngine.QualityLevel.Fantastic,
    }
}
