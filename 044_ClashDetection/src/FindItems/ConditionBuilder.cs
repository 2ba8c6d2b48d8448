/*
 * Builds search sets or set conditions by letting a build source write tokens into a list through
 * the Add methods, then converting that list with the helper. Each Try method checks the source
 * first: findability only for sets, and findability plus blocker errors for conditions. On failure
 * it returns null with an error caption. Logical operators are held as pending and written only
 * when the next condition or left bracket arrives. The token list is recreated at the start of
 * each build, so the Add methods belong inside a build.
 */
using System;
using System.Collections.Generic;
using aux;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    public class ConditionBuilder : IConditionBuilder
    {
        /// <summary>
        /// Null until the first build starts, then replaced by a fresh list on each successful
        /// check.
        /// </summary>
        private List<Set.Token> expression;

        /// <summary>
        /// The pending operator and its NOT flag, used by the next condition or left bracket. A
        /// second AddLogical before then overwrites the first.
        /// </summary>
        private (LogicalOP, bool)? currentLogical;

        public Set TryBuildSearchSet
            (IConditionBuildSource source, bool isPrune, Set.ResolutionEnum filter, out string errorCaption)
        {
            bool valid = CheckAllConditionsFindAvailable(source);

            if (valid)
            {
                errorCaption = null;
                expression = new List<Set.Token>();
                source.FillInConditionExpression(this);
                // On success the caption is null here, whereas TryBuildCondition leaves an empty
                // string.
                return HelperV5.GetSearchSetFromTokens(expression, isPrune, filter);
            }
            else
            {
                errorCaption = UserText.FI_ConditionsNotComplete;
                return null;
            }
        }

        public Condition TryBuildCondition(IConditionBuildSource source, out string errorCaption)
        {
            // Builds with no pruning and a filter value of 0.
            return TryBuildCondition(source, false, 0, out errorCaption);
        }
        
        public Condition TryBuildCondition
            (IConditionBuildSource source, bool isPrune, Set.ResolutionEnum filter, out string errorCaption)
        {
            bool valid = CheckCanBuildCondition(source, out errorCaption);

            if (valid)
            {
                expression = new List<Set.Token>();
                source.FillInConditionExpression(this);
                return HelperV5.GetSetConditionFromTokens(expression, isPrune, filter);
            }
            else
            {
                return null;
            }
        }

        public void AddCondition(Condition condition)
        {
            TryAddCurrentLogical();
            var token = HelperV5.CreateConditionToken(condition);
            expression.Add(token);
        }

        public void AddLogical((LogicalOP, bool) logical)
        {
            currentLogical = logical;
        }

        public void AddLeftBracket()
        {
            TryAddCurrentLogical();
            expression.Add(new Set.Token(Set.TokenEnum.LeftBracket, null));
        }

        public void AddRightBracket()
        {
            expression.Add(new Set.Token(Set.TokenEnum.RightBracket, null));
        }

        public void AddSearchIn()
        {
            expression.Add(new Set.Token(Set.TokenEnum.SEARCH_IN, null));
        }

        /// <summary>
        /// Example: a pending (OR, true) after tokens [Condition] writes OR then NOT. After
        /// [LeftBracket], or on an empty list, the OR is dropped and only NOT is written, so a
        /// group never starts with a binary operator.
        /// </summary>
        private void TryAddCurrentLogical()
        {
            if (currentLogical.HasValue)
            {
                var (op, notOp) = currentLogical.Value;

                bool hasAny = expression.Count > 0;
                var lastToken = hasAny ? expression[expression.Count - 1] : null;

                // automatically add operators in case search set expression is building incorrectly
                if (hasAny && (lastToken.Type == Set.TokenEnum.RightBracket || 
                               lastToken.Type == Set.TokenEnum.Condition))
                {
                    if (op == LogicalOP.AND)
                    {
                        expression.Add(new Set.Token(Set.TokenEnum.AND, null));
                    }
                    else if (op == LogicalOP.OR)
                    {
                        expression.Add(new Set.Token(Set.TokenEnum.OR, null));
                    }
                }

                if (notOp)
                {
                    expression.Add(new Set.Token(Set.TokenEnum.NOT, null));
                }
                
                // Cleared even when no operator token was written, so a dropped operator never
                // carries over to a later token.
                currentLogical = null;
            }
        }

        private bool CheckAllConditionsFindAvailable(IConditionBuildSource source)
        {
            return !source.CheckAnyConditionNotFindAvailable();
        }
        
        /// <summary>
        /// Blocker errors are collected first and the incompleteness message is appended last, so
        /// it ends up at the end of a joined caption.
        /// </summary>
        private bool CheckCanBuildCondition(IConditionBuildSource source, out string errorCaption)
        {
            var errorsList = new List<string>();
            source.GetBlockerErrors(errorsList);
            
            if (!CheckAllConditionsFindAvailable(source))
            {
                errorsList.Add(UserText.FI_ConditionsNotComplete);
            }

            return CheckCanBuildCondition(errorsList, out errorCaption);
        }

        /// <summary>
        /// No errors gives an empty caption and true. One error is used as is. Two or more are
        /// joined with newlines. Both error cases return false.
        /// </summary>
        private bool CheckCanBuildCondition(List<string> errorsList, out string errorCaption)
        {
            bool result = false;
            
            if (errorsList.Count == 0)
            {
                errorCaption = string.Empty;
                result = true;
            }
            else if (errorsList.Count == 1)
            {
                errorCaption = errorsList[0];
            }
            else
            {
                errorCaption = ListUtil.FormStringGeneric(errorsList, "\n", null);
            }

            return result;
        }
    }
}
