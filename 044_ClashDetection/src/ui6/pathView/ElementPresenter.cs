/*
 * Holds the caption, icon and click callback for one path element. One constructor takes a sprite
 * and the other a default icon kind, and FireClickEvent runs whatever callback was given.
 */
using System;
using UnityEngine;


namespace ui6.pathView
{
    public class ElementPresenter
    {
        public Sprite Icon { get; private set; }
        public string Caption { get; private set; }
        public DefaultIconType IconType { get; private set; }
        private Action onClicked;

        public ElementPresenter(string caption, Sprite icon, 
            Action clickCallback)
        {
            this.Icon = icon;
            this.Caption = caption;
            onClicked += clickCallback;
        }
        
        /// <summary>
        /// Only IconType is set here, so Icon stays null; the sprite constructor leaves IconType at
        /// Folder, the enum's first value.
        /// </summary>
        public ElementPresenter(string caption, DefaultIconType icon, 
            Action clickCallback)
        {
            IconType = icon;
            this.Caption = caption;
            onClicked += clickCallback;
        }

        public void FireClickEvent()
        {
            onClicked?.Invoke();
        }
        
        
        public enum DefaultIconType
        {
            Folder,
            File
        }
    }
}
