/*
 * Dropdown model drawn in three parts from top to bottom: a Top element collection, one generic
 * list presenter, and a Bottom collection. It also carries an optional search presenter and search
 * logic attached to the list. Input handling matches the plain model: consumers first, then hotkey
 * triggers.
 */
using System.Collections.Generic;
using System.Linq;
using ui.groups_list;
using input2;
using ui6;

namespace DynamicDropdown
{
    public class DynamicDropdownWithGenericListModel<TPresenter> : IDynamicDropdownModel 
        where TPresenter : class, IToggleablePresenterInGroup, info.IOrderInGroupSetter, IHoverable, ui6.ISelectable
    {
        public GenericListPresenter<TPresenter> Presenter;
        public DynamicLayoutElementCollection Top = new DynamicLayoutElementCollection();
        public ISearchPresenter SearchPresenter;
        
        public BaseGenericListSearch<TPresenter> SearchLogic;
        
        public DynamicLayoutElementCollection Bottom = new DynamicLayoutElementCollection();
        
        public HotkeyModel HotkeyModel;

        public CloseEventProvider CloseEventProvider { get; set; }
        public float MaxAllowedHeight { get; set; }
        
        /// <summary>
        /// Union drops duplicates while keeping the order Top, list, Bottom, so a drawable that
        /// appears in both Top and Bottom is enumerated only once.
        /// </summary>
        public IEnumerable<IDrawableCustomHeight> DrawablesEnumerator =>
            Top.Drawables.Append(Presenter).Union(Bottom.Drawables);
        
        public bool IsActive { get; set; }
        
        public void Consume(IReusableData inputData)
        {
            HotkeyModel.Consumers.Consume(inputData);
            Strategy.Consume(inputData, HotkeyModel.Triggers);
        }
        
        public void Fill(Input2Log log)
        {
            HotkeyModel.Consumers.Fill(log);
        }
    }
}
