/*
 * A Unity asset that pairs one ColorTypeEnum value with a localization key string.
 */
using System;
using UnityEngine;
using vim;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/markupColorLocalizationKey")]
public class MarkupColorLocalizationKeyData : ScriptableObject
{
    [SerializeField]
    public ColorTypeEnum color;

    [SerializeField]
    public String localizationKey;
}
