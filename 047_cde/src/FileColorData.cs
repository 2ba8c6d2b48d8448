/*
 * Serializable struct holding one Color field that Unity's serializer can store.
 */
using UnityEngine;
using aux;

[System.Serializable]
public struct FileColorData
{
    [SerializeField] public Color color;
}
