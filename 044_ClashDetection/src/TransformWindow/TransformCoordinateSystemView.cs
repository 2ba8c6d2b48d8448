/*
 * Wraps a coordinate-system dropdown with a title, exposing the current selection and refilling
 * its options.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace TransformWindow
{
    public class TransformCoordinateSystemView : MonoBehaviour
    {
        [SerializeField]
        private GameObject container;
        [SerializeField]
        private Text title;
        [SerializeField]
        private CoordinateSystemDropdown dropdown;

        public Positioning Positioning => dropdown.selectedPositioning;
        public CoordinateSystemDropdown Dropdown => dropdown;

        public void RefreshTitle(string cadCaption)
        {
            // With no caption the generic title is shown; otherwise the caption is formatted into
            // the localized multiple-title template.
            if (string.IsNullOrEmpty(cadCaption))
            {
                title.text = "Coordinate system".LocalizeString();
            }
            else
            {
                title.text = "TransformWindow.CoordinateSystem.Multiple".LocalizeString().FormatString(cadCaption);
            }
        }

        public void RefreshOptions(List<Positioning> options, Positioning selected)
        {
            // Options are rebuilt before the selection is set, and a null selected shows the
            // multiple-values text.
            dropdown.BuildButtonList(options);
            dropdown.SetSelectedPositioning(selected);
        }
    }
}
