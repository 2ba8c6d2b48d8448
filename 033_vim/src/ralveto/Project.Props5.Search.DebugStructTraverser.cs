// Written for the build: the traverser Search.DebugStruct walks a condition tree with. It writes
// one line per condition, indented by depth, and the operator tokens between them; a set
// reference met again below itself is written once and not entered (the map of set GUIDs).
using System;
using System.Collections.Generic;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class Search
            {
                class DebugStructTraverser
                {
                    public System.Text.StringBuilder builder;
                    public int level;
                    public bool asSmart;
                    public HashSet<Guid> map;
                    public bool exit;

                    void Line(string text) => builder.Append(' ', level * 2).Append(text).AppendLine();

                    /// <summary>Writes the condition; null (not entered) once exit is set or for a repeated set.</summary>
                    public object OnEnter(Condition condition)
                    {
                        if (exit || condition == null) return null;
                        Guid guid = Guid.Empty;
                        if (condition is SetCondition set && set.Ref != null)
                        {
                            guid = set.Ref.GUID;
                            if (!map.Add(guid))
                            {
                                Line($"{condition.ConditionType} {guid} (again, not entered)");
                                return null;
                            }
                            Line($"{condition.ConditionType} {guid}{(asSmart ? " smart" : "")}");
                        }
                        else if (condition is SmartSelectionCondition smart)
                            Line($"{condition.ConditionType} {smart.Mode}");
                        else
                            Line($"{condition.ConditionType} {condition}{(asSmart ? " smart" : "")}");
                        var state = (guid, asSmart);
                        if (condition is SmartSelectionCondition) asSmart = true;
                        level++;
                        return state;
                    }

                    public void OnLeave(Condition condition, object state)
                    {
                        level--;
                        var (guid, prevSmart) = ((Guid, bool))state;
                        asSmart = prevSmart;
                        if (guid != Guid.Empty) map.Remove(guid);
                    }

                    public void OnToken(Set.TokenEnum token)
                    {
                        if (!exit) Line(token.ToString());
                    }
                }
            }
        }
    }
}
