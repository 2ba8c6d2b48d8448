/*
 * Holds inspector-set colour sets for a date picker, as background and text pairs for the normal,
 * highlighted, weekday and weekend cases, with no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DatePickerColorScheme : MonoBehaviour
{
    [SerializeField] public ColorSet normalBackColors;
    [SerializeField] public ColorSet normalTextColors;
    [SerializeField] public ColorSet highlightBackColors;
    [SerializeField] public ColorSet highlightTextColors;
    [SerializeField] public ColorSet weekdayBackColors;
    [SerializeField] public ColorSet weekdayTextColors;
    [SerializeField] public ColorSet weekendBackColors;
    [SerializeField] public ColorSet weekendTextColors;
}
