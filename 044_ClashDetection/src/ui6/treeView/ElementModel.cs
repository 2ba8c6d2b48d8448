/*
 * Holds the state of one tree element (name, icon, open and selected flags and an optional list of
 * children). Each setter raises its change event only when the value actually differs, so
 * subscribed views redraw only on real changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui6.treeView
{
    public class ElementModel
    {
        public string Name { get; private set; }
        
        
        public event Action OnOpenStateChanged;
        public event Action OnSelectedStateChanged;
        public event Action OnNameChanged;
        public bool IsOpen { get; private set; }
        public bool IsSelected { get; private set; }

        public Sprite Icon;
        
        /// <summary>
        /// Stays null until the first AddChild call, so leaf elements expose a null list rather
        /// than an empty one and callers must check for null.
        /// </summary>
        public List<ElementModel> Children { get; private set; }
        public void SetName(string value)
        {
            if (Name != value)
            {
                Name = value;
                OnNameChanged?.Invoke();
            }
        }
        
        public void SetIsOpen(bool value)
        {
            if (IsOpen != value)
            {
                IsOpen = value;
                OnOpenStateChanged?.Invoke();
            }
        }

        public void SetIsSelected(bool value)
        {
            if (IsSelected != value)
            {
                IsSelected = value;
                OnSelectedStateChanged?.Invoke();
            }
        }

        public void AddChild(ElementModel child)
        {
            Children ??= new List<ElementModel>();
            Children.Add(child);
        }
    }
}
