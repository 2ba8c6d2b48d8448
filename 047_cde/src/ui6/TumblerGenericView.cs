/*
 * Builds a row of buttons from a list of values and keeps the selected one shown as on. Load
 * clears the previous buttons and model, spawns one button per entry, and returns a typed model
 * that holds the values and the selected index. Clicking a button sets that index, and each index
 * change reapplies the on/off states. Captions and tooltips are kept as localization keys and
 * resolved again whenever the language changes. Clear recycles the buttons and detaches the model.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ui6 {
    public abstract class TumblerGenericView<V> : MonoBehaviour, ITumbler where V : MonoBehaviour, ITumblerButton {
        [SerializeField]
        private GameObject selfContainer;
        public GameObject Container => selfContainer;
        [SerializeField]
        private GameObject elementsContainer;
        [SerializeField]
        private float height;
        public float Height => height;
        [SerializeField]
        private V leftItemPrefab;
        [SerializeField]
        private V centerItemPrefab;
        [SerializeField]
        private V rightItemPrefab;

        /// <summary>
        /// One wrapper per entry, in the same order as the data, so a list position equals the
        /// model index.
        /// </summary>
        private List<TumblerElementWrapper<V>> elements = new List<TumblerElementWrapper<V>>();

        private ITumblerIndexAccessor model;

        private void Awake() {
            // Paired with the unsubscribe in OnDestroy so the singleton does not keep calling into
            // a destroyed view.
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshElementsLocale;
        }

        private void OnDestroy() {
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshElementsLocale;
        }

        /// <summary>
        /// Перерисовать все согласно массиву.
        /// </summary>
        public ITumblerValueAccessor<T> Load<T>(List<TumblerRefreshData<T>> datas, int selectedIndex) {
            // The previous load is cleared even when the new data is empty, so null or an empty
            // list leaves no buttons and returns null.
            if (elements.Count > 0 || model != null) {
                //Refresh, but keep list of prefabs
                Clear();
            }

            if (datas == null || datas.Count == 0) {
                return null;
            }

            // A single entry uses the center prefab. For three entries the prefabs are left,
            // center and right; for two they are left and right.
            if (datas.Count == 1) {
                CreateElement(0, centerItemPrefab, datas[0].localizableCaption, datas[0].localizableTooltip);
            } else {
                for (int i = 0; i < datas.Count; i++) {
                    var data = datas[i];

                    var prefab = default(V);
                    if (i == 0) {
                        prefab = leftItemPrefab;
                    } else if (i == datas.Count - 1) {
                        prefab = rightItemPrefab;
                    } else {
                        prefab = centerItemPrefab;
                    }
                    CreateElement(i, prefab, data.localizableCaption, data.localizableTooltip);
                }
            }

            var newModel = new TumblerModel<T>();
            // The selected index is passed to the model without a range check here.
            newModel.Refresh(datas.ConvertAll(x => x.value), selectedIndex);

            this.model = newModel;

            // Subscribed only after the model is assigned. The direct call that follows shows the
            // initial selection without waiting for a change.
            model.SelectedIndexChanged += RefreshElementsState;
            RefreshElementsState();
            return newModel;
        }

        private void CreateElement(int index, V prefab, string caption, string tooltip = null) {

            var instance = prefab.Spawn(elementsContainer.transform);
            // The closure reads the model field at click time, so it always goes to whichever
            // model is current.
            instance.Subscribe(() => {
                model.SetSelectedIndex(index);
            });

            var wrapped = new TumblerElementWrapper<V>(instance, caption, tooltip);
            wrapped.RefreshLocale();
            elements.Add(wrapped);
        }

        private void RefreshElementsState() {
            for (var i = 0; i < elements.Count; i++) {
                // Only the button whose index equals the model's selected index is on. An index
                // outside the list turns all buttons off.
                elements[i].SetState(i == model.CurrentSelectedIndex);
            }
        }

        private void RefreshElementsLocale() {
            foreach (var item in elements) {
                item.RefreshLocale();
            }
        }

        /// <summary>
        /// Remove all elements
        /// </summary>
        public void Clear() {
            foreach (var element in elements) {
                element.Release();
            }
            elements.Clear();
            if (this.model != null) {
                this.model.SelectedIndexChanged -= RefreshElementsState;
                this.model.Clear();
            }
            this.model = null;
        }
    }

    /// <summary>
    /// Ties a spawned button to its localization keys so its text can be resolved again after a
    /// language change.
    /// </summary>
    class TumblerElementWrapper<V> where V : MonoBehaviour, ITumblerButton {
        private V view;
        private string captionLocKey, tooltipLocKey;

        public TumblerElementWrapper(V view, string captionLocKey, string tooltipLocKey = null) {
            this.view = view;
            this.captionLocKey = captionLocKey;
            this.tooltipLocKey = tooltipLocKey;
            RefreshLocale();
        }

        public void SetState(bool isOn) {
            view.SetState(isOn);
        }

        public void RefreshLocale() {
            view.SetText(UserText.GetLocalizedString(this.captionLocKey));
            // A null or empty tooltip key clears the tooltip by passing null instead of looking up
            // a string.
            view.SetTooltip(string.IsNullOrEmpty(this.tooltipLocKey) ? null : UserText.GetLocalizedString(this.tooltipLocKey));
        }

        public void Release() {
            // Removes the click subscription before the instance is recycled.
            view.Unsubscribe();
            view.Recycle();
        }
    }

}
