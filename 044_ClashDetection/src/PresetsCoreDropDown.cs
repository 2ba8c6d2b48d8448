/*
 * Specializes the single-choice dropdown for preset core items.
 */
using issue;
using ui6;
using UnityEngine;

public class PresetsCoreDropDown : OneSelectToggleList<PresetCore>
{
}
