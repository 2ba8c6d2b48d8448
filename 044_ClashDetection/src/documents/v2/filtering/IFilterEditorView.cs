/*
 * Expandable filter editor view, checked against the area that opens it.
 */
using UnityEngine;

namespace documents.v2.filtering
{
    public interface IFilterEditorView
    {
        bool Expanded { get; set; }
        bool IsExpandedBy(RectTransform openArea);
    }
}
