/*
 * Search box for the objects tree: when editing ends with Enter, or is not canceled on tablet, it
 * builds a search set from the typed text, records a statistic and runs the search on the scene
 * through HelperV5.ApplySearchToScene. A toggle chooses between matching only first objects,
 * wrapped in a smart selection condition, and matching any object. On success the input is focused
 * again, except on tablet.
 */
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;
using vim;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search.Set;
using static ralveto.Project.Props5.Search.PropertyCondition;
using ralveto.db;
using static ralveto.Project.Props5;
using ui6;
using aux;
using ralveto;

namespace ObjectsTreePanel
{
    public class ObjectsTreeFindPanel : MonoBehaviour
    {
        [SerializeField] InputField findInputField;
        [SerializeField] ToggleButton6 searchForFirstObjectsOnlyTgl;

        /// <summary>
        /// Starts on; the toggle flips it, and it changes both the search set and the failure
        /// message.
        /// </summary>
        bool searchForFirstObjectsOnly = true;

        public bool IsFocused()
        {
            return findInputField.isFocused;
        }

        private void Awake()
        {
            // onEndEdit also fires when focus is simply lost, so the handler checks how the edit
            // ended before searching.
            findInputField.onEndEdit.AddListener(InputField_OnEndChange);

            searchForFirstObjectsOnlyTgl.OnClick.AddListener(HandleToggleFirstObjectsSearch);
            // Brings the toggle's look in line with the field's starting value.
            RefreshFirstObjectsSearchState();
        }

        private void RefreshFirstObjectsSearchState()
        {
            searchForFirstObjectsOnlyTgl.SetState(searchForFirstObjectsOnly);
        }

        private void HandleToggleFirstObjectsSearch()
        {
            searchForFirstObjectsOnly = !searchForFirstObjectsOnly;
            RefreshFirstObjectsSearchState();
        }

        private void InputField_OnEndChange(string str)
        {
            if (WasInputCanceled(findInputField))
            {
                return;
            }
            StartFind(str);
        }

        private bool WasInputCanceled(InputField inputField)
        {
            // On tablet only an explicit cancel stops the search.
            if (RuntimePropertiesShared.IsTablet.Value)
            {
                return inputField?.wasCanceled ?? false;
            }
            // Elsewhere, editing that ends without Return or keypad Enter held at that moment,
            // such as clicking away, counts as canceled.
            return !IsAnyEnterPressed();
        }

        private bool IsAnyEnterPressed()
        {
            return Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
        }

        private void StartFind(string findString)
        {
            // Empty or null text does nothing, and no statistic is recorded.
            if (string.IsNullOrEmpty(findString))
            {
                return;
            }
            var set = BuildSet(findString);
            var setCondition = new SetCondition(null, set);
            string additionalFailedMessage = string.Empty;
            if(searchForFirstObjectsOnly)
            {
                // The extra failure text follows two line breaks and is added only in
                // first-objects mode.
                additionalFailedMessage = $"\r\n\r\n" + UserText.NoItemsFoundInObjectsTreeWithElementOnlyEnabled;
            }
            // Records whether first-objects mode was on for this search.
            Statistics.AddStat(vim.StatActionType.ObjectTreeFind, "ElementsOnly", searchForFirstObjectsOnly.ToString());
            HelperV5.ApplySearchToScene(setCondition, true, true, OnEndSearchingHandler, additionalFailedMessage); ;
        }

        private void OnEndSearchingHandler(ObjectsSearchResult result)
        {
            switch (result)
            {
                case ObjectsSearchResult.Success:
                    // Puts focus back in the field after a successful search, except on tablet.
                    if(!RuntimePropertiesShared.IsTablet.Value)
                    {
                        findInputField.ActivateInputField();
                    }
                    break;
                default:
                    // Any result other than Success is logged as an error.
                    Debug.LogError($"Search result: {result}");
                    break;
            }
        }

        private ralveto.Project.Props5.Search.Set BuildSet(string findString)
        {
            // The text token is resolved to first objects, wrapped as a condition in a
            // Selected-mode smart selection condition, and the outer set accepts any match of that
            // condition.
            if(searchForFirstObjectsOnly)
            {
                List<Token> find = new List<Token>() { GetFindStringToken(findString) };
                var searchFirsthObjects = new Set(false, Set.ResolutionEnum.FirstObject, find);
                var setCondition = new SetCondition(null, searchFirsthObjects);
                var smartSelectionCondition = new SmartSelectionCondition(SmartSelectionCondition.ModeEnum.Selected, new List<Condition>() { setCondition });
                return new Set(false, Set.ResolutionEnum.Any, new List<Token>() { 
                    new Token(Set.TokenEnum.Condition, smartSelectionCondition) 
                });
            }
            List<Token> findTokens = new List<Token>() { GetFindStringToken(findString) };
            return new Set(false, Set.ResolutionEnum.Any, findTokens);
        }

        /// <summary>
        /// Builds one condition: a case-insensitive contains test of the text against a display
        /// string, with category and property types taken from EvvirelNameAttrib.
        /// </summary>
        private Token GetFindStringToken(string findString)
        {
            var matchingPropnamesTokens = new List<Token>();
            var flags = FlagsEnum.IgnoreStringValueCase;
            var catType = EntityAttributes.EvvirelNameAttrib.CategoryAsNameType;
            var propType = EntityAttributes.EvvirelNameAttrib.PropertyAsNameType;
            var dataType = new DataType(DataType.TypeEnum.DisplayString,
                                        new List<ralveto.Project.Props5.Value>() { new ralveto.Project.Props5.Value(AttribBase.ValueType.String, findString) });
            var test = PropertyCondition.TestEnum.contains;
            return new Token(Set.TokenEnum.Condition, new PropertyCondition(flags, catType, propType, dataType, test));
        }
    }

}
