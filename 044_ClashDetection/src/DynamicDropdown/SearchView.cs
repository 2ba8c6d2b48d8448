/*
 * Serialized search element view holding its layout height and the filter input the presenter
 * binds to.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicDropdown
{
    public class SearchView : DynamicElementView
    {
        [field: SerializeField] public float Height { get; private set; }
        [field: SerializeField] public SimpleFilterViewImpl6 SimpleFilterView { get; private set; }
    }
}
