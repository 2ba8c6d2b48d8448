/*
 * Serializable holder for one integer layer index.
 */
using UnityEngine;

[System.Serializable]
public class AvatarLayer
{
    public int layerIndex;
}
