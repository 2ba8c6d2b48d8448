/*
 * Asset, created from the editor menu, that holds three named lists of text config assets (font
 * weights, sizes and line heights) plus a source JSON asset. Each list is a ConfigContent that
 * keeps a serialized list and builds a lookup dictionary by name on its first TryGet.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ui7.styles
{
    [CreateAssetMenu(menuName = "Semantic/TextConfigsTable")]
    public class TextConfigsTableSO : ScriptableObject
    {
        [System.Serializable]
        public class ConfigContent<T> : IReadOnlyList<T> where T : ScriptableObject, IFontConfigWithName, IUpdateableFromJson
        {
            [SerializeField] private List<T> _items;
            private Dictionary<string, T> _dictionaryItems;

            public bool TryGet(string key, out T value)
            {
                if (_dictionaryItems == null)
                {
                    // Keyed by Name; ToDictionary throws on a duplicate or null name. Add leaves
                    // this cache as it is, and only Clear discards it.
                    _dictionaryItems = _items.ToDictionary(item => item.Name);
                }

                var res = _dictionaryItems.TryGetValue(key, out value);
                if (!res)
                {
                    // A missing key logs an error and returns false, leaving value at its default.
                    Debug.LogError($"Can't get {typeof(T)} with key {key}");
                }
                return res;
            }
            public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
            public int Count => _items.Count;
            public T this[int index] => _items[index];

            public void Add(T item)
            {
                _items.Add(item);
            }
            public void Clear()
            {
                _items.Clear();
                // Dropping the cache makes the next TryGet rebuild it from the refilled list.
                _dictionaryItems = null;
            }
        }

        [SerializeField] private ConfigContent<FontWeightSO> weights;
        public ConfigContent<FontWeightSO> Weights => weights;

        [SerializeField] private ConfigContent<FontSizeSO> fontSizes;
        public ConfigContent<FontSizeSO> FontSizes => fontSizes;

        [SerializeField] private ConfigContent<LineHeightSO> lineHeights;
        public ConfigContent<LineHeightSO> LineHeights => lineHeights;

        [Header("JSON")]
        public TextAsset json;
    }
}
