/*
 * A list row holding a UI button that re-raises its clicks through OnClick. It takes part in the
 * property list's layout without consuming any input. Create and Release show or hide the existing
 * object instead of building or destroying it, and IsViewExist records which of the two ran last.
 */
using System;
using System.Collections.Generic;
using input2;
using Properties;
using ui6;
using UnityEngine;
using UnityEngine.UI;

    public class PresetEditorAddPropBtn : MonoBehaviour, IProp
    {
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private Button btn;

        private bool _isViewerExist;
        public bool IsViewExist => _isViewerExist;

        public bool isFiltered { get; set; }

        [SerializeField] private float _height;
        public float height => _height;

        public event Action OnClick;

        private void Awake()
        {
            // The listener is attached once in Awake. OnClick is read at click time, so
            // subscribers added later still receive clicks.
            btn.onClick.AddListener(OnClick_Handler);
        }

        private void OnClick_Handler()
        {
            OnClick?.Invoke();
        }

        public void Create(Transform parent)
        {
            this.gameObject.SetActive(true);
            _isViewerExist = true;
        }

        public void Release()
        {
            this.gameObject.SetActive(false);
            _isViewerExist = false;
        }

        public void SetPosition(float x, float y)
        {
            // x is ignored, so the row stays at the left edge. y is negated because it counts
            // downward: y = 120 gives anchored y = -120.
            rectTransform.anchoredPosition = new Vector2(0, -y);
        }

        /// <summary>
        /// Each Consume method returns false, which leaves hover, drag and drop to other handlers.
        /// </summary>
        public bool ConsumeHover(Vector2 mouse)
        {
            return false;
        }

        public bool ConsumeDragStart(Vector2 mousePos, Vector2 delta)
        {
            return false;
        }

        public bool ConsumeDrag(Vector2 mouse, Vector2 delta)
        {
            return false;
        }

        public bool ConsumeDrop(Vector2 mouse)
        {
            return false;
        }

        public void EndDrag()
        {

        }

        public void ConsumeInput(IReusableData inputData)
        {

        }

        public void GetActiveDropdownGesturesHandlers(List<RectTransform> list)
        {
            
        }
    }
