/*
 * Adds no members; its behaviour comes entirely from OneSelectToggleList over StampsCategory.
 */
using markup;
using ui6;
using UnityEngine;

public class StampCategoryDropDown : OneSelectToggleList<StampsCategory>
{ 
}
