/*
 * The working mode of a visible Find Items window: buttons are enabled, and adding conditions,
 * replacements and hotkey input all go straight to the shared context. Activate and Close have
 * nothing to start or stop.
 */
using System.Collections.Generic;

using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

using input2;

namespace FindItems
{
    internal class ModeRegular : IMode, IConsumer
    {
        private Context context;

        public bool IsVisible => true;
        public bool buttonsAvaliable => true;

        public ModeRegular(Context context)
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
            context.AddPropertyConditions(attribValues, flags);
        }

        public void AddCondition(GroupPresenter targetGroup, Condition condition)
        {
            context.AddCondition(targetGroup, condition);
        }

        public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
        {
            context.ReplaceCondition(presenter, condition);
        }

        public void Consume(IReusableData inputData)
        {
            // Only this mode passes hotkeys on to the context.
            context.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            context.Fill(log);
        }
    }

}
