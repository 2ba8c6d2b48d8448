/*
 * Mirrors UnityEngine.QualityLevel: each member takes the integer of the Unity member with the
 * same name, so casting through int maps one enum onto the other, for example Good to
 * UnityEngine.QualityLevel.Good.
 */
namespace settings
{
    public enum QualityLevel
    {
        Fastest = (int)UnityEngine.QualityLevel.Fastest,
        Fast = (int)UnityEngine.QualityLevel.Fast,
        Simple = (int)UnityEngine.QualityLevel.Simple,
        Good = (int)UnityEngine.QualityLevel.Good,
        Beautiful = (int)UnityEngine.QualityLevel.Beautiful,
        Fantastic = (int)UnityEngine.QualityLevel.Fantastic,
    }
}
