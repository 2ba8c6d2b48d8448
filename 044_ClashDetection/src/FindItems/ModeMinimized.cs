/*
 * A hidden, inert mode used while the Find Items window is closed: it reports itself invisible
 * with buttons disabled, ignores input, and logs an error on any attempt to add conditions.
 * Replacing a condition is still forwarded to the shared context.
 */
using System.Collections.Generic;

using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

using input2;

namespace FindItems
{
    internal class ModeMinimized : IMode, IConsumer
    {
        private Context context;

        public bool IsVisible => false;
        public bool buttonsAvaliable => false;

        public ModeMinimized(Context context)
        {
            this.context = context;
        }

        public void Activate()
        {
        }

        public void Close()
        {
        }

        public void AddPropertyConditions(List<AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
        {
            UnityEngine.Debug.LogError("Exception: AddPropertyConditions in minimized mode");
        }

        public void AddCondition(GroupPresenter targetGroup, Condition condition)
        {
            UnityEngine.Debug.LogError("Exception: AddCondition in minimized mode");
        }

        public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
        {
            // Replacements reach the context even while the window is minimized.
            context.ReplaceCondition(presenter, condition);
        }

        public void Consume(IReusableData inputData)
        {
        }

        public void Fill(Input2Log log)
        {
        }
    }

}
