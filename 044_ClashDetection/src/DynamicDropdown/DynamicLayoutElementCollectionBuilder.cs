/*
 * Builds a DynamicLayoutElementCollection through chained calls. Each add method asks the
 * presenter factory for one presenter, appends it to the collection's Drawables and returns the
 * builder, so the display order follows the call order. TryFindPresenter fetches an already added
 * presenter by type. Build hands back the same collection the builder keeps filling, so presenters
 * added after Build still land in it.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicDropdown
{
    public class DynamicLayoutElementCollectionBuilder
    {
        /// <summary>
        /// Resolved once per builder from Singleton&lt;DynamicElementPresenterFactory&gt;.Instance
        /// when the builder is constructed.
        /// </summary>
        private readonly DynamicElementPresenterFactory factory = Singleton<DynamicElementPresenterFactory>.Instance;
        private readonly DynamicLayoutElementCollection elementCollection = new DynamicLayoutElementCollection();

        public DynamicLayoutElementCollectionBuilder AddSpace(float height)
        {
            elementCollection.Drawables.Add(factory.SpacePresenter(height));
            return this;
        }
        
        public DynamicLayoutElementCollectionBuilder AddSingleButton(string captionKey, 
            Action clickHandler, IGetEventedProperty<bool> isActive = null)
        {
            elementCollection.Drawables.Add(factory.SingleButtonPresenter(clickHandler, captionKey, isActive));
            return this;
        }
        
        public DynamicLayoutElementCollectionBuilder AddLine(IGetEventedProperty<bool> isActive = null)
        {
            elementCollection.Drawables.Add(factory.LinePresenter(isActive));
            return this;
        }
        
        public DynamicLayoutElementCollectionBuilder AddSearch()
        {
            elementCollection.Drawables.Add(factory.CreateSearchPresenter(null, 50));
            return this;
        }

        /// <summary>
        /// This method has no Add prefix but appends in the same way as the others. Any button left
        /// out is passed to the factory as null.
        /// </summary>
        public DynamicLayoutElementCollectionBuilder ControlsButtonsPresenterOld(ShowButtonInfo resetButton = null, 
            ShowButtonInfo applyButton = null, ShowButtonInfo cancelButton = null)
        {
            elementCollection.Drawables.Add(factory.ControlsButtonsPresenterOld(resetButton, applyButton, 
                cancelButton));
            return this;
        }

        public bool TryFindPresenter<TPresenter>(out TPresenter presenter)
        {
            // Scans Drawables in insertion order and stops at the first drawable assignable to
            // TPresenter. With no match, presenter stays default and the method returns false.
            presenter = default;
            foreach (var drawable in elementCollection.Drawables)
            {
                if(drawable is not TPresenter p)
                    continue;

                presenter = p;
                break;
            }
            
            return presenter != null;
        }

        public DynamicLayoutElementCollection Build()
        {
            // Returns the live collection the builder keeps, not a copy or a snapshot.
            return elementCollection;
        }
    }
}
