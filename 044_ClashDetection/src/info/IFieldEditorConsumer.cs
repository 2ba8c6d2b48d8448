/*
 * Field editor exposing its RectTransform; TEditData is contravariant, so a consumer of a base
 * type can stand in for one of a derived type.
 */
using UnityEngine;

namespace info
{
    public interface IFieldEditorConsumer<in TEditData> : IFieldEditor<TEditData>
    {
        RectTransform RectTransform { get; }
    }
}
