using aux;
using ui.groups_list;
using info;
using JetBrains.Annotations;
using ui6;
using UnityEngine;

namespace DynamicDropdown
{
    /// <summary>
    /// Scene component holding the view prefabs for the dropdown element types and creating
    /// presenters bound to them. Builders reach it through
    /// Singleton&lt;DynamicElementPresenterFactory&gt;.Instance, so their element-creating methods
    /// depend on that instance having its prefabs assigned. Each method pairs one serialized view
    /// with data from the caller. Presenters that need a height take it from their view prefab or
    /// from the caller.
    /// </summary>
    public class DynamicElementPresenterFactory : MonoBehaviour
    {
        public static DynamicElementPresenterFactory Instance => Singleton<DynamicElementPresenterFactory>.Instance;
        [SerializeField] private SearchView searchView;
        [SerializeField] private UserView userView;
        [SerializeField] private GenericListScrollView genericListScrollView;
        [SerializeField] private SpaceView spaceView;
        [SerializeField] private LineView lineView;
        [SerializeField] private SingleButtonView singleButtonView;
        
        /// <summary>
        /// Each generic list receives this prefab through a creation delegate, which it uses to
        /// build its DelimeterPresenter instances.
        /// </summary>
        [SerializeField] private CommonDelimeterWithLocalizedTextView delimeterPrefab;

        [SerializeField] private ControlsButtonsView_Old controlsButtonsViewOld;
        
        #region search
        
        /// <summary>
        /// A fresh empty EventedProperty is made when none is passed, so the search text can still
        /// be read through the presenter. The default limit is 50 characters.
        /// </summary>
        public SearchPresenter CreateSearchPresenter(EventedProperty<string> searchValue = null, int characterLimit = 50)
        {
            searchValue ??= new EventedProperty<string>();
            return new SearchPresenter (searchView, searchValue, characterLimit);
        }
        
        #endregion

        #region line

        /// <summary>
        /// A null isActive is passed through unchanged, and LinePresenter then substitutes a
        /// constant true.
        /// </summary>
        public LinePresenter LinePresenter(IGetEventedProperty<bool> isActive = null)
        {
            return new LinePresenter (lineView, isActive);
        }
        
        #endregion

        #region user selectable presenter

        public UserPresenter UserPresenter(UserSelectableData data, bool needToggle, 
            System.Action<UserSelectableData> callback)
        {
            // The flag is true when at least one of Company, Department or Location is non-empty.
            // For example, data with only Location set gives true.
            var haveDescription = !string.IsNullOrEmpty(data.Company)
                                  || !string.IsNullOrEmpty(data.Department)
                                  || !string.IsNullOrEmpty(data.Location);
                
            var presenter = new UserPresenter (userView, data, needToggle, haveDescription, callback);
            return presenter;
        }

        #endregion

        #region generic ListPpresenter

        public GenericListPresenter<TPresenter> GenericListScrollView<TPresenter> () where TPresenter : 
            class, IToggleablePresenterInGroup, IOrderInGroupSetter, IHoverable, ui6.ISelectable
        {
            // A single NaturalOrderComparer instance is passed as both of the comparers the list
            // takes.
            var comparer = new NaturalOrderComparer();
            var presenter = new GenericListPresenter<TPresenter>(genericListScrollView, 
                () => new DelimeterPresenter(delimeterPrefab), comparer, comparer);
            return presenter;
        }

        #endregion

        #region space
        
        public SpacePresenter SpacePresenter(float height)
        {
            return new SpacePresenter(spaceView, height);
        }
        
        #endregion

        #region singe button

        public SingleButtonPresenter SingleButtonPresenter(System.Action onClickAction, string caption, IGetEventedProperty<bool> isActive)
        {
            return new SingleButtonPresenter(singleButtonView, onClickAction, caption, isActive);
        }
        
        #endregion
        
        #region controls

        public ControlsButtonsPresenter_Old ControlsButtonsPresenterOld(ShowButtonInfo resetButton = null, 
            ShowButtonInfo applyButton = null, ShowButtonInfo cancelButton = null)
        {
            // The row height is read from the serialized view prefab, not supplied by the caller.
            return new ControlsButtonsPresenter_Old(controlsButtonsViewOld, controlsButtonsViewOld.Height, resetButton, applyButton, cancelButton);
        }
        
        #endregion
    }
}
