// Written from its callers: the state of the FindItems window (minimized, loading, regular) that
// Manager hands its requests to.
using System.Collections.Generic;
using input2;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    internal interface IMode : IConsumer
    {
        bool IsVisible { get; }

        bool buttonsAvaliable { get; }

        void Activate();

        void Close();

        void AddPropertyConditions(List<AttribValue> attribValues, PropertyCondition.FlagsEnum flags);

        void AddCondition(GroupPresenter targetGroup, Condition condition);

        void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition);
    }
}
