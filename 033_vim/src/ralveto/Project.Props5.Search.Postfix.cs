/*
 * Turns a search expression held as an infix sequence of operands and operators into postfix
 * order, then evaluates that postfix sequence against the database one step at a time, producing
 * matching entity ids in an ArrayStates. TranslateToPostfix fills postfixStream from infixStream,
 * and ExecStep drives the execStep iterator, which keeps its operand stack in dbc.SearchContext
 * and pauses at Below, SEARCH_IN and PruneBelow operators so the caller can act on intermediate
 * states before evaluation goes on. Each operand's condition goes through doCondition, and
 * property tests on user attributes become SQLite queries built by doUserPropertyCondition and its
 * helpers, which set the bit of every entity_id a query returns. Working arrays are borrowed from
 * dbc.poolArrayStates and handed back once merged, and dbc.IsRequestInterrupt is polled throughout
 * so a long search can stop early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using SQLite;
namespace ralveto
{
    public partial class Project : IDisposable
    {
        public partial class Props5
        {
            public partial class Search
            {
                /// <summary>
                /// Operator-precedence conversion of infixStream into postfixStream: operands go
                /// straight to the output, operators wait on a local stack until an operator of
                /// equal or lower priority or a closing bracket forces them out. Brackets never
                /// reach the output, so execStep only ever sees operands and real operators.
                /// Property operands are also prepared here through fillCachedValue, because this
                /// is the step that receives the project; execStep gets only the connection.
                /// </summary>
                public void TranslateToPostfix(Project project)
                {
                    // Clearing first lets the same search be translated again without the new
                    // postfix atoms being appended after the old ones.
                    postfixStream.Clear();
                    // Holds only operators and opening brackets; operands never wait here.
                    var stack = new Stack<Operation>();
                    foreach (var atom in infixStream)
                    {
                        if (atom is Operand)
                        {
                            var operand = atom as Operand;
                            // Only Property conditions get a cached value filled in; every other
                            // condition type is passed through unchanged.
                            if (operand.condition.ConditionType == ConditionEnum.Property)
                                fillCachedValue(project, operand.condition as PropertyCondition);
                            // Operands keep their infix order in the output, which is what lets
                            // execStep pop the right operand before the left one.
                            postfixStream.Add(atom);
                        }
                        else
                        if (atom is Operation)
                        {
                            var operation = atom as Operation;
                            // A closing bracket releases every operator pushed since the matching
                            // opening bracket, in last-in order.
                            if (stack.Count > 0
                                && operation.op == Operation.Op.RightBracket)
                            {
                                while (stack.Count > 0
                                    && (int)stack.Peek().op != (int)Operation.Op.LeftBracket)
                                {
                                    postfixStream.Add(stack.Pop());
                                }
                                // This pop removes the opening bracket itself, and continue skips
                                // the priority handling, so the closing bracket is dropped as
                                // well.
                                stack.Pop();
                                continue;
                            }
                            // An opening bracket on a non-empty stack is pushed at once, without
                            // comparing priorities, so it fences off the operators that come
                            // before it.
                            if (stack.Count > 0
                                && operation.op == Operation.Op.LeftBracket)
                            {
                                stack.Push(operation);
                                continue;
                            }
                            // With operators of equal priority, A op1 B op2 C goes: A out, op1
                            // pushed, B out, then op2 finds op1 on top with priority not lower, so
                            // op1 is emitted before op2 is pushed, giving A B op1 C op2.
                            if (stack.Count > 0)
                            {
                                // Only a strictly higher priority may sit on top of the current
                                // top; equal priority falls to the else branch, which makes
                                // operators of one level group from the left.
                                if (operation.Priority > stack.Peek().Priority)
                                {
                                    stack.Push(operation);
                                }
                                else
                                {
                                    // Pops every operator whose priority is equal or higher,
                                    // stopping at the first one of lower priority or when the
                                    // stack is empty, then the new operator takes its place on
                                    // top.
                                    while (stack.Count > 0
                                    && !(operation.Priority > stack.Peek().Priority))
                                    {
                                        postfixStream.Add(stack.Pop());
                                    }
                                    stack.Push(operation);
                                }
                            }
                            else
                            {
                                // On an empty stack any atom that is an Operation is simply
                                // pushed, opening brackets included.
                                stack.Push(operation);
                            }

                        }
                    }
                    // Whatever remains after the last atom is flushed in stack order, so the
                    // operator pushed last comes out first.
                    while (stack.Count > 0)
                    {
                        postfixStream.Add(stack.Pop());
                    }
                }

                /// <summary>
                /// Visits the condition of each operand in postfix order and skips operators, so
                /// the action never sees an Operation.
                /// </summary>
                public void ForeachPostfix(Action<Condition> action)
                {
                    foreach (var atom in postfixStream)
                    {
                        if (atom is Operand opr)
                        {
                            action(opr.condition);
                        }
                    }
                }

                /// <summary>
                /// Evaluates one condition into states by dispatching on ConditionType; a type
                /// without a case leaves states untouched.
                /// </summary>
                void doCondition(ArrayStates states, DBConnection dbc, Condition condition)
                {
                    switch (condition.ConditionType)
                    {
                        case ConditionEnum.Property:
                            {
                                // The PropertyConditionFirstObject test comes first; any other
                                // Property condition is handled through the PropertyCondition
                                // cast.
                                if (condition is PropertyConditionFirstObject)
                                {
                                    doPropertyConditionFirstObject(states, dbc, condition as PropertyConditionFirstObject);
                                }
                                else
                                {
                                    doPropertyCondition(states, dbc, condition as PropertyCondition);
                                }
                                break;
                            }
                        case ConditionEnum.Selection:
                            {
                                doSelectionCondition(states, dbc, condition as SelectionCondition);
                                break;
                            }
                        case ConditionEnum.Current:
                            {
                                doCurrentCondition(states, dbc, condition as CurrentCondition);
                                break;
                            }
                        case ConditionEnum.SectionBox:
                            {
                                doSectionBoxtCondition(states, dbc, condition as SectionBoxCondition);
                                break;
                            }
                    }
                }

                /// <summary>
                /// Being an iterator, this method does nothing when called; the two assignments run
                /// only when execStep enumerates it, just before PruneBelow is yielded, so the
                /// caller finds synced set to this operand's states on resume.
                /// </summary>
                IEnumerable<ResultExecStep> doPruneBelowStep(ArrayStates states, DBConnection dbc)
                {
                    dbc.SearchContext.synced = states;
                    dbc.SearchContext.isAnyParentSelected = false;
                    yield return ResultExecStep.PruneBelow;
                }

                /// <summary>
                /// Same as doPruneBelowStep but yields Below; SEARCH_IN operators also go through
                /// it.
                /// </summary>
                IEnumerable<ResultExecStep> doBelowStep(ArrayStates states, DBConnection dbc)
                {
                    dbc.SearchContext.synced = states;
                    dbc.SearchContext.isAnyParentSelected = false;
                    yield return ResultExecStep.Below;
                }

                /// <summary>
                /// Evaluates postfixStream lazily: each operand is pushed with no states, and its
                /// condition runs only when an operator needs it. The method is an iterator so it
                /// can stop at Below, SEARCH_IN and PruneBelow and hand that step to ExecStep.
                /// Trace for A B AND: copies of A and B are pushed, AND pops B then A, fills a
                /// pooled array for each, combines them into A's array, returns B's array to the
                /// pool and pushes A; at the end A's array is copied into SearchContext.result and
                /// returned too.
                /// </summary>
                IEnumerator<ResultExecStep> execStep(DBConnection dbc)
                {
                    // The stack lives in SearchContext rather than in a local, so it stays with
                    // the connection between suspensions of this iterator.
                    Stack<Operand> stack = dbc.SearchContext.stack;
                    foreach (var atom in postfixStream)
                    {
                        // An interrupt ends the walk, and the closing block below is skipped as
                        // well, so result keeps its previous content and revision.
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (atom is Operand)
                        {
                            // A new Operand is pushed so that arrayStates set during evaluation
                            // stay off the Operand objects held in postfixStream, which can then
                            // be run again.
                            stack.Push(new Operand((atom as Operand).condition));
                        }
                        else
                        {
                            var op = (atom as Operation).op;
                            switch (op)
                            {
                                // Any other operator, such as a stray bracket, is ignored and
                                // leaves the stack as it was.
                                default:
                                    {
                                        break;
                                    }
                                // Pops one operand, evaluates it if it has no states yet, inverts
                                // them and pushes the same operand back as the result.
                                case Operation.Op.NOT:
                                    {
                                        Operand obj = stack.Pop();
                                        if (obj.arrayStates == null)
                                        {
                                            obj.arrayStates = dbc.poolArrayStates.Get();
                                            doCondition(obj.arrayStates, dbc, obj.condition);
                                        }
                                        obj.arrayStates.Invert();
                                        // Inversion also sets entities that are not visible; when
                                        // a visibility set exists, the AND limits the result to
                                        // it.
                                        if (dbc.IsVisibleStates != null)
                                            obj.arrayStates.AND(dbc.IsVisibleStates);
                                        stack.Push(obj);
                                        break;
                                    }
                                // These operators Peek instead of Pop, so the operand stays on the
                                // stack and is still available to later operators and to the final
                                // result.
                                case Operation.Op.Below:
                                case Operation.Op.SEARCH_IN:
                                    {
                                        Operand operand = stack.Peek();
                                        if (operand.arrayStates == null)
                                        {
                                            operand.arrayStates = dbc.poolArrayStates.Get();
                                            doCondition(operand.arrayStates, dbc, operand.condition);
                                        }
                                        // The yield suspends execStep; the next ExecStep call
                                        // resumes right after it with the stack unchanged.
                                        foreach (var item in doBelowStep(operand.arrayStates, dbc))
                                            yield return item;
                                        break;
                                    }
                                // Same handling as Below, but the step handed to the caller is
                                // PruneBelow.
                                case Operation.Op.PruneBelow:
                                    {

                                        Operand operand = stack.Peek();
                                        if (operand.arrayStates == null)
                                        {
                                            operand.arrayStates = dbc.poolArrayStates.Get();
                                            doCondition(operand.arrayStates, dbc, operand.condition);
                                        }
                                        foreach (var item in doPruneBelowStep(operand.arrayStates, dbc))
                                            yield return item;
                                        break;
                                    }
                                // Operands come off in reverse of their postfix order, so the
                                // first pop is the right-hand operand. The left operand's array
                                // receives the combined result and is pushed back, while the right
                                // operand's array, if any, goes back to the pool.
                                case Operation.Op.AND:
                                case Operation.Op.OR:
                                    {
                                        Operand rightOperand = stack.Pop();
                                        Operand leftOperand = stack.Pop();
                                        // The left operand is always given an array here, because
                                        // it receives the outcome of both AND and OR.
                                        if (leftOperand.arrayStates == null)
                                        {
                                            leftOperand.arrayStates = dbc.poolArrayStates.Get();
                                            doCondition(leftOperand.arrayStates, dbc, leftOperand.condition);
                                        }
                                        if (op == Operation.Op.AND)
                                        {
                                            if (rightOperand.arrayStates == null)
                                            {
                                                rightOperand.arrayStates = dbc.poolArrayStates.Get();
                                                doCondition(rightOperand.arrayStates, dbc, rightOperand.condition);
                                            }
                                            // Both sides must be fully evaluated for AND, so the
                                            // right operand gets its own pooled array when it has
                                            // none.
                                            leftOperand.arrayStates.AND(rightOperand.arrayStates);
                                        }
                                        else
                                        {
                                            // no_attrib and no_prop property tests get an array of
                                            // their own before the OR, so their evaluation starts
                                            // from a fresh array rather than from the bits the
                                            // left operand already set; doUserPropertyCondition,
                                            // for one, XORs into the array it is given for
                                            // no_prop.
                                            if (rightOperand.arrayStates == null
                                                && rightOperand.condition is PropertyCondition)
                                            {
                                                var cond = rightOperand.condition as PropertyCondition;
                                                if (cond.Test == PropertyCondition.TestEnum.no_attrib
                                                    || cond.Test == PropertyCondition.TestEnum.no_prop)
                                                {
                                                    rightOperand.arrayStates = dbc.poolArrayStates.Get();
                                                    doCondition(rightOperand.arrayStates, dbc, rightOperand.condition);
                                                }
                                            }
                                            // When the right operand is still unevaluated, its
                                            // condition is evaluated straight into the left
                                            // operand's array, so its matches are added to the
                                            // left ones without borrowing another array.
                                            if (rightOperand.arrayStates == null)
                                            {
                                                doCondition(leftOperand.arrayStates, dbc, rightOperand.condition);
                                            }
                                            else
                                            {
                                                leftOperand.arrayStates.OR(rightOperand.arrayStates);
                                            }
                                        }
                                        // Only a right operand that got an array owns one, so this
                                        // is the single place the right side's array returns to
                                        // the pool; nulling the field keeps the same array from
                                        // being put back twice.
                                        if (rightOperand.arrayStates != null)
                                        {
                                            dbc.poolArrayStates.Put(rightOperand.arrayStates);
                                            rightOperand.arrayStates = null;
                                        }
                                        // The left operand now stands for the whole sub-expression
                                        // and feeds the next operator or the final result.
                                        stack.Push(leftOperand);
                                        break;
                                    }
                            }
                        }
                    }
                    // After a full, uninterrupted walk the top of the stack is the value of the
                    // whole expression; an empty stack leaves result as it was.
                    if (!dbc.IsRequestInterrupt
                        && stack.Count > 0)
                    {
                        Operand operand = stack.Pop();
                        var result = dbc.SearchContext.result;
                        if (operand.arrayStates != null)
                        {
                            // The operand's array is copied into the shared result with Set and
                            // then returned, since result is held by SearchContext and the pooled
                            // array is not.
                            result.Set(operand.arrayStates);
                            dbc.poolArrayStates.Put(operand.arrayStates);
                            operand.arrayStates = null;
                        }
                        else
                        {
                            // A lone operand that no operator touched has no array yet, so its
                            // condition is evaluated straight into result after the Reset.
                            result.Reset();
                            doCondition(result, dbc, operand.condition);
                        }
                        // The revision goes up only when a new result was actually written, never
                        // after an interrupt.
                        result.IncRevision();
                    }
                }

                /// <summary>
                /// Advances the search by one step per call. The first call creates the execStep
                /// iterator and stores it in SearchContext.exec; later calls resume it. The step
                /// reached is left in SearchContext.resultStep for the caller to act on.
                /// </summary>
                public void ExecStep(DBConnection dbc)
                {
                    IEnumerator<ResultExecStep> e = dbc.SearchContext.exec;
                    if (e == null)
                    {
                        e = execStep(dbc);
                        dbc.SearchContext.exec = e;
                    }
                    // MoveNext runs execStep until its next Below or PruneBelow yield, or to the
                    // end, which includes writing the final result.
                    if (e.MoveNext())
                    {
                        dbc.SearchContext.resultStep = e.Current;
                    }
                    else
                    {
                        // Clearing exec makes the next ExecStep call begin a new evaluation from
                        // the first postfix atom, and End tells the caller the result is complete.
                        dbc.SearchContext.exec = null;
                        dbc.SearchContext.resultStep = ResultExecStep.End;
                    }
                }

                /// <summary>
                /// Sets the bit of every entity that has a value for any of the given user
                /// attributes, whatever that value is. Each attribute with resolvable tables costs
                /// one query joining the evvirel id table to that attribute's table; matches are
                /// only ever set, never cleared, so the caller's bits stay as they were.
                /// </summary>
                void doUserAttrib(ArrayStates states, DBConnection dbc, List<db.UserAttrib> attribs)
                {

                    foreach (var uaAttribExt in attribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        // An attribute whose tables cannot be resolved is skipped, and the rest
                        // are still searched.
                        if (!dbc.getTableName(uaAttribExt, out string vt_id, out _))
                        {
                            continue;
                        }
                        string query = $"SELECT eav.entity_id AS entity_id" +
                        $" FROM {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                        $" ON eav.value_id == rv.evvirel_id";
                        // The callback reads rows straight from the statement handle; the first
                        // column is the selected entity_id.
                        dbc.sqlc.ExecuteCustom(null,
                            (object user_data, IntPtr statementHandle) =>
                            {
                                while (SQLite3.Step(statementHandle) == SQLite3.Result.Row)
                                {
                                    // This return ends only the rows of the current query; the
                                    // outer loop then stops at its own interrupt check.
                                    if (dbc.IsRequestInterrupt)
                                        return;
                                    int entityId = SQLite3.ColumnInt(statementHandle, 0);
                                    states.Set(entityId, true);
                                }
                            }, query);
                    }
                }

                /// <summary>
                /// Equality test on user attribute values, chosen by each attribute's stored value
                /// type. With not set, the test is negated inside the SQL, so an entity matches
                /// when one of its values differs; entities with no value for the attribute are not
                /// returned by the join either way.
                /// </summary>
                void doUserEquals(ArrayStates states, DBConnection dbc, List<db.UserAttrib> attribs, PropertyCondition condition, bool not = false)
                {
                    foreach (var uaAttribExt in attribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!dbc.getTableName(uaAttribExt, out string vt_id, out string vid))
                        {
                            continue;
                        }
                        // The stored value_type is checked against the enum before the cast, so an
                        // unknown code skips that attribute instead of landing in the switch under
                        // an undefined value.
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), uaAttribExt.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType dataValueType = (db.AttribBase.ValueType)uaAttribExt.value_type;
                        switch (dataValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            case db.AttribBase.ValueType.Int64:
                            case db.AttribBase.ValueType.Bool:
                                {
                                    // For Int64 and Bool the value is compared directly as
                                    // rv.value_id, and the ? is filled in by executeCustom.
                                    string rightPropStr = not ? "rv.value_id != ?" : "rv.value_id == ?";
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv " +
                                        $" ON eav.value_id == rv.evvirel_id WHERE",
                                        rightPropStr);
                                    break;
                                }
                            case db.AttribBase.ValueType.Double:
                            case db.AttribBase.ValueType.DoubleLength:
                            case db.AttribBase.ValueType.DoubleAngle:
                            case db.AttribBase.ValueType.DoubleArea:
                            case db.AttribBase.ValueType.DoubleVolume:
                                {
                                    // Doubles match within a fixed absolute window of about
                                    // 2.22e-16, the double epsilon, around the value LasD gives
                                    // for rv.value_id. The window does not grow with the value, so
                                    // for 0.5 it spans one or two neighbouring doubles, while for
                                    // 1000.0, whose neighbouring doubles lie about 1.1e-13 apart,
                                    // only an exact match passes.
                                    string rightPropStr = $"? {(not ? "NOT BETWEEN" : "BETWEEN")} LasD(rv.value_id) - 0.000000000000000222044604925032 AND LasD(rv.value_id) + 0.000000000000000222044604925032";
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv " +
                                        $" ON eav.value_id == rv.evvirel_id WHERE",
                                        rightPropStr);
                                    break;
                                }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                                {
                                    // Strings need a further join to the value table vid, and the
                                    // comparison is made by a SQL function chosen from
                                    // condition.Flags that gives 1 on a match.
                                    string rightPropStr = not
                                        ? $"{sqlFuncEqName(condition.Flags)}(v.value, ?) != 1"
                                        : $"{sqlFuncEqName(condition.Flags)}(v.value, ?) == 1";
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                                        $" ON eav.value_id == rv.evvirel_id" +
                                        $" INNER JOIN {vid} v ON v.id == rv.value_id WHERE",
                                        rightPropStr);
                                    break;
                                }
                        }

                    }
                }

                /// <summary>
                /// Ordering test on numeric user attributes. The test is mapped to a SQL operator
                /// first; any test other than the four orderings returns before a single query
                /// runs, leaving states untouched.
                /// </summary>
                void doUserCompare(ArrayStates states, DBConnection dbc, List<db.UserAttrib> attribs, PropertyCondition condition)
                {
                    string op = "";
                    switch (condition.Test)
                    {
                        case PropertyCondition.TestEnum.greater_equal:
                            op = ">=";
                            break;
                        case PropertyCondition.TestEnum.greater_than:
                            op = ">";
                            break;
                        case PropertyCondition.TestEnum.less_equal:
                            op = "<=";
                            break;
                        case PropertyCondition.TestEnum.less_than:
                            op = "<";
                            break;
                        // equals, contains and every other non-ordering test end here without
                        // effect.
                        default:
                            return;
                    }
                    foreach (var uaAttribExt in attribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!dbc.getTableName(uaAttribExt, out string vt_id, out _))
                        {
                            continue;
                        }
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), uaAttribExt.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType dataValueType = (db.AttribBase.ValueType)uaAttribExt.value_type;
                        switch (dataValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            // Only Int64 takes part; Bool and the string types fall to the default
                            // case and add no matches.
                            case db.AttribBase.ValueType.Int64:
                                {
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv " +
                                        $" ON eav.value_id == rv.evvirel_id WHERE",
                                        $"rv.value_id {op} ?");
                                    break;
                                }
                            case db.AttribBase.ValueType.Double:
                            case db.AttribBase.ValueType.DoubleLength:
                            case db.AttribBase.ValueType.DoubleAngle:
                            case db.AttribBase.ValueType.DoubleArea:
                            case db.AttribBase.ValueType.DoubleVolume:
                                {
                                    // Doubles are compared on the value LasD gives, for example
                                    // greater_than builds LasD(rv.value_id) > ?, with no tolerance
                                    // window unlike doUserEquals.
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv " +
                                        $" ON eav.value_id == rv.evvirel_id WHERE",
                                        $"LasD(rv.value_id) {op} ?");
                                    break;
                                }
                        }

                    }
                }

                /// <summary>
                /// Substring test on user attributes; only IdentifierString and DisplayString
                /// values are searched, every other value type is skipped.
                /// </summary>
                void doUserContains(ArrayStates states, DBConnection dbc, List<db.UserAttrib> attribs, PropertyCondition condition)
                {
                    foreach (var uaAttribExt in attribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!dbc.getTableName(uaAttribExt, out string vt_id, out string vid))
                        {
                            continue;
                        }
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), uaAttribExt.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType dataValueType = (db.AttribBase.ValueType)uaAttribExt.value_type;
                        switch (dataValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                                {
                                    // The SQL function name comes from condition.Flags, and a row
                                    // matches when that function returns 1 for the stored value
                                    // and the bound parameter.
                                    string rightPropStr = $"{(sqlFuncContainsName(condition.Flags))}(v.value, ?) == 1";
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                                        $" ON eav.value_id == rv.evvirel_id" +
                                        $" INNER JOIN {vid} v ON v.id == rv.value_id WHERE",
                                        rightPropStr);
                                    break;
                                }
                        }

                    }
                }

                /// <summary>
                /// Pattern test on user attributes, built like doUserContains but with the function
                /// chosen by sqlFuncWildcardName.
                /// </summary>
                void doUserWildcard(ArrayStates states, DBConnection dbc, List<db.UserAttrib> attribs, PropertyCondition condition)
                {
                    foreach (var uaAttribExt in attribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!dbc.getTableName(uaAttribExt, out string vt_id, out string vid))
                        {
                            continue;
                        }
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), uaAttribExt.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType dataValueType = (db.AttribBase.ValueType)uaAttribExt.value_type;
                        switch (dataValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                                {
                                    string rightPropStr = $"{(sqlFuncWildcardName(condition.Flags))}(v.value, ?) == 1";
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                                        $" ON eav.value_id == rv.evvirel_id" +
                                        $" INNER JOIN {vid} v ON v.id == rv.value_id WHERE",
                                        rightPropStr);
                                    break;
                                }
                        }

                    }
                }

                /// <summary>
                /// Two passes. The first tests the user attributes and also collects, in
                /// evvirelIds, every entity that has any of them. The second tests the regular
                /// attributes from getAttribs, but leaves out the collected entities, so an entity
                /// with a user value is judged only by that value.
                /// </summary>
                void doWildcardByEvvirelName(ArrayStates states, DBConnection dbc, List<db.UserAttrib> customAttribs, PropertyCondition condition)
                {
                    // Entity ids are kept as strings because they are only ever joined into the
                    // NOT IN list of the second pass.
                    List<string> evvirelIds = new List<string>();
                    foreach (var uaAttribExt in customAttribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!dbc.getTableName(uaAttribExt, out string vt_id, out string vid))
                        {
                            continue;
                        }
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), uaAttribExt.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType aValueType = (db.AttribBase.ValueType)uaAttribExt.value_type;
                        string query = $"SELECT eav.entity_id AS entity_id" +
                        $" FROM {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                        $" ON eav.value_id == rv.evvirel_id" +
                        $" INNER JOIN {vid} v ON v.id == rv.value_id";
                        // This unfiltered query runs for every user attribute with a defined value
                        // type, before the type switch, so entities with a numeric user value are
                        // also excluded from the second pass even though only string values are
                        // tested in this one.
                        dbc.sqlc.ExecuteCustom(new UserDataCustomQueryByEntityId
                        { dbc = dbc, entityIds = evvirelIds }, actionCustomQueryByEntityId, query);
                        switch (aValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                                {
                                    string rightPropStr = $"{(sqlFuncWildcardName(condition.Flags))}(v.value, ?) == 1";
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                                        $" ON eav.value_id == rv.evvirel_id" +
                                        $" INNER JOIN {vid} v ON v.id == rv.value_id WHERE",
                                        rightPropStr);
                                    break;
                                }
                        }
                    }
                    // Without a condition value the data type passed to getAttribs falls back to
                    // None.
                    PropertyCondition.DataType.TypeEnum dataType = condition.Value?.Type ?? PropertyCondition.DataType.TypeEnum.None;
                    PropertyCondition.FlagsEnum flags = condition.Flags;
                    // The attributes for the second pass come from the category and property names
                    // and internal flags of the condition, passed as plain values together with
                    // flags and data type.
                    var queryAttribs = getAttribs(dbc, condition.Category?.Value, condition.Category?.Internal,
                        condition.Property?.Value, condition.Property?.Internal,
                        (int)flags, true, (int)dataType);
                    // With no matching regular attributes, only the user-attribute matches from
                    // the first pass remain in states.
                    if (queryAttribs == null)
                        return;
                    foreach (var attrib in queryAttribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), attrib.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType aValueType = (db.AttribBase.ValueType)attrib.value_type;
                        switch (aValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                                {
                                    // For collected ids 4 and 9 this gives eav.entity_id NOT IN
                                    // (4,9) AND, placed right after WHERE; with none collected it
                                    // is empty and WHERE is followed directly by the test.
                                    string notEvvirelsIds = evvirelIds.Any() ? $"eav.entity_id NOT IN ({string.Join(",", evvirelIds)}) AND" : "";
                                    string rightPropStr = $"{(sqlFuncWildcardName(condition.Flags))}(v.value, ?) == 1";
                                    // entityAttribValueTableName gives the table to search plus
                                    // the value table vt, and byAll says whether that table can be
                                    // searched without filtering on attrib_id.
                                    string query = dbc.entityAttribValueTableName(attrib, out bool byAll, out var vt);
                                    // When byAll is false the query adds eav.attrib_id == ? and
                                    // attrib.id is passed as an extra argument for it.
                                    if (byAll)
                                        executeCustom(states, dbc, condition,
                                            $"SELECT eav.entity_id AS entity_id FROM " +
                                            $" {query} eav INNER JOIN {vt} v" +
                                            $" ON v.id == eav.value_id WHERE {notEvvirelsIds}",
                                            rightPropStr);
                                    else
                                        executeCustom(states, dbc, condition,
                                            $"SELECT eav.entity_id AS entity_id FROM " +
                                            $" {query} eav INNER JOIN {vt} v" +
                                            $" ON v.id == eav.value_id WHERE {notEvvirelsIds} eav.attrib_id == ? AND",
                                            rightPropStr, attrib.id);
                                    break;
                                }
                        }
                    }
                }

                /// <summary>
                /// Same two-pass scheme as doWildcardByEvvirelName, with an equality test. not
                /// flips the test in both passes, and the exclusion list is applied either way.
                /// </summary>
                void doEqualsByEvvirelName(ArrayStates states, DBConnection dbc, List<db.UserAttrib> customAttribs, PropertyCondition condition, bool not = false)
                {
                    // Collects the ids of every entity that has any of the custom attributes, to
                    // be left out of the regular-attribute pass below.
                    List<string> evvirelIds = new List<string>();
                    foreach (var uaAttribExt in customAttribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!dbc.getTableName(uaAttribExt, out string vt_id, out string vid))
                        {
                            continue;
                        }
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), uaAttribExt.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType aValueType = (db.AttribBase.ValueType)uaAttribExt.value_type;
                        string query = $"SELECT eav.entity_id AS entity_id" +
                        $" FROM {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                        $" ON eav.value_id == rv.evvirel_id" +
                        $" INNER JOIN {vid} v ON v.id == rv.value_id";
                        // The ids are gathered through actionCustomQueryByEntityId for each custom
                        // attribute whose tables resolve and whose value type is defined, whatever
                        // that type is.
                        dbc.sqlc.ExecuteCustom(new UserDataCustomQueryByEntityId
                        { dbc = dbc, entityIds = evvirelIds }, actionCustomQueryByEntityId, query);
                        switch (aValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                                {
                                    // With not set, this pass marks entities whose user value does
                                    // not equal the parameter.
                                    string rightPropStr = not
                                        ? $"{sqlFuncEqName(condition.Flags)}(v.value, ?) != 1"
                                        : $"{sqlFuncEqName(condition.Flags)}(v.value, ?) == 1";
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                                        $" ON eav.value_id == rv.evvirel_id" +
                                        $" INNER JOIN {vid} v ON v.id == rv.value_id WHERE",
                                        rightPropStr);
                                    break;
                                }
                        }
                    }
                    PropertyCondition.DataType.TypeEnum dataType = condition.Value?.Type ?? PropertyCondition.DataType.TypeEnum.None;
                    PropertyCondition.FlagsEnum flags = condition.Flags;
                    var queryAttribs = getAttribs(dbc, condition.Category?.Value, condition.Category?.Internal,
                        condition.Property?.Value, condition.Property?.Internal,
                        (int)flags, true, (int)dataType);
                    if (queryAttribs == null)
                        return;
                    foreach (var attrib in queryAttribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), attrib.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType aValueType = (db.AttribBase.ValueType)attrib.value_type;
                        switch (aValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                                {
                                    // The exclusion is rebuilt for every regular attribute from
                                    // the same list, which stays fixed once the first loop is
                                    // done.
                                    string notEvvirelsIds = evvirelIds.Any() ? $"eav.entity_id NOT IN ({string.Join(",", evvirelIds)}) AND" : "";
                                    string rightPropStr = not
                                        ? $"{sqlFuncEqName(condition.Flags)}(v.value, ?) != 1"
                                        : $"{sqlFuncEqName(condition.Flags)}(v.value, ?) == 1";
                                    string query = dbc.entityAttribValueTableName(attrib, out bool byAll, out var vt);
                                    // byAll decides whether the attrib_id filter and its extra
                                    // argument are used, exactly as in doWildcardByEvvirelName.
                                    if (byAll)
                                        executeCustom(states, dbc, condition,
                                            $"SELECT eav.entity_id AS entity_id FROM " +
                                            $" {query} eav INNER JOIN {vt} v" +
                                            $" ON v.id == eav.value_id WHERE {notEvvirelsIds}",
                                            rightPropStr);
                                    else
                                        executeCustom(states, dbc, condition,
                                            $"SELECT eav.entity_id AS entity_id FROM " +
                                            $" {query} eav INNER JOIN {vt} v" +
                                            $" ON v.id == eav.value_id WHERE {notEvvirelsIds} eav.attrib_id == ? AND",
                                            rightPropStr, attrib.id);
                                    break;
                                }
                        }
                    }
                }

                /// <summary>
                /// Same two-pass scheme as doWildcardByEvvirelName, with a contains test in both
                /// passes.
                /// </summary>
                void doContainsByEvvirelName(ArrayStates states, DBConnection dbc, List<db.UserAttrib> customAttribs, PropertyCondition condition)
                {
                    // Ids of entities that carry a custom attribute; the second pass leaves them
                    // out.
                    List<string> evvirelIds = new List<string>();
                    foreach (var uaAttribExt in customAttribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!dbc.getTableName(uaAttribExt, out string vt_id, out string vid))
                        {
                            continue;
                        }
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), uaAttribExt.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType aValueType = (db.AttribBase.ValueType)uaAttribExt.value_type;
                        string query = $"SELECT eav.entity_id AS entity_id" +
                        $" FROM {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                        $" ON eav.value_id == rv.evvirel_id" +
                        $" INNER JOIN {vid} v ON v.id == rv.value_id";
                        // The collecting query runs before the value-type switch, so an entity is
                        // excluded even when its user value is not a string and so was not tested
                        // for containment.
                        dbc.sqlc.ExecuteCustom(new UserDataCustomQueryByEntityId
                        { dbc = dbc, entityIds = evvirelIds }, actionCustomQueryByEntityId, query);
                        switch (aValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                                {
                                    string rightPropStr = $"{(sqlFuncContainsName(condition.Flags))}(v.value, ?) == 1";
                                    executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {dbc.evvirelIdTableName} eav INNER JOIN {vt_id} rv" +
                                        $" ON eav.value_id == rv.evvirel_id" +
                                        $" INNER JOIN {vid} v ON v.id == rv.value_id WHERE",
                                        rightPropStr);
                                    break;
                                }
                        }
                    }
                    PropertyCondition.DataType.TypeEnum dataType = condition.Value?.Type ?? PropertyCondition.DataType.TypeEnum.None;
                    PropertyCondition.FlagsEnum flags = condition.Flags;
                    var queryAttribs = getAttribs(dbc, condition.Category?.Value, condition.Category?.Internal,
                        condition.Property?.Value, condition.Property?.Internal,
                        (int)flags, true, (int)dataType);
                    if (queryAttribs == null)
                        return;
                    foreach (var attrib in queryAttribs)
                    {
                        if (dbc.IsRequestInterrupt)
                        {
                            break;
                        }
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType), attrib.value_type))
                        {
                            continue;
                        }
                        db.AttribBase.ValueType aValueType = (db.AttribBase.ValueType)attrib.value_type;
                        switch (aValueType)
                        {
                            default:
                                {
                                    break;
                                }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                                {
                                    // An empty id list drops the NOT IN clause altogether, since
                                    // NOT IN () is not valid SQL for SQLite.
                                    string notEvvirelsIds = evvirelIds.Any() ? $"eav.entity_id NOT IN ({string.Join(",", evvirelIds)}) AND" : "";
                                    string rightPropStr = $"{(sqlFuncContainsName(condition.Flags))}(v.value, ?) == 1";
                                    string query = dbc.entityAttribValueTableName(attrib, out bool byAll, out var vt);
                                    // With byAll the attribute id is not bound, and the test
                                    // string still ends the query after the optional exclusion.
                                    if (byAll)
                                        executeCustom(states, dbc, condition,
                                            $"SELECT eav.entity_id AS entity_id FROM " +
                                            $" {query} eav INNER JOIN {vt} v" +
                                            $" ON v.id == eav.value_id WHERE {notEvvirelsIds}",
                                            rightPropStr);
                                    else
                                        executeCustom(states, dbc, condition,
                                        $"SELECT eav.entity_id AS entity_id FROM " +
                                        $" {query} eav INNER JOIN {vt} v" +
                                        $" ON v.id == eav.value_id WHERE {notEvvirelsIds} eav.attrib_id == ? AND",
                                        rightPropStr, attrib.id);
                                    break;
                                }
                        }
                    }
                }

                /// <summary>
                /// Dispatches a property test on user attributes. With no userAttribs it returns at
                /// once and states is untouched. searchEntityIdForEvvirelName switches equals,
                /// not_equals, contains and wildcard to the two-pass variants, which also search
                /// the regular attributes.
                /// </summary>
                void doUserPropertyCondition(ArrayStates states, DBConnection dbc, PropertyCondition condition,
                    bool searchEntityIdForEvvirelName = false)
                {
                    // The null check happens before anything else, including the pooled array used
                    // by no_prop, so nothing is borrowed when there are no user attributes.
                    var userProps = condition.userAttribs;
                    if (userProps == null)
                        return;
                    ArrayStates arrayStates = null;
                    switch (condition.Test)
                    {
                        // Presence tests: every entity with any value for the user attributes is
                        // marked.
                        case PropertyCondition.TestEnum.attrib:
                        case PropertyCondition.TestEnum.prop:
                            {
                                doUserAttrib(states, dbc, userProps);
                                break;
                            }
                        // no_attrib marks the same entities as attrib; this method does not invert
                        // them.
                        case PropertyCondition.TestEnum.no_attrib:
                            {
                                doUserAttrib(states, dbc, userProps);
                                break;
                            }
                        // no_prop needs the user attributes of the category too; when they are
                        // null it returns, leaving states untouched.
                        case PropertyCondition.TestEnum.no_prop:
                            {
                                var uaCategories = condition.userAttribsCategory;
                                if (uaCategories == null)
                                    return;
                                doUserAttrib(states, dbc, uaCategories);
                                // With states starting empty, entities having a category attribute
                                // {1,2,3} and the property {2} give {1,3} after the XOR. Entities
                                // that have the property but no category attribute would also end
                                // up set.
                                arrayStates = dbc.poolArrayStates.Get();
                                doUserAttrib(arrayStates, dbc, userProps);
                                states.XOR(arrayStates);
                                // The temporary array goes back to the pool right after the XOR,
                                // so each no_prop evaluation borrows and returns exactly one
                                // array.
                                dbc.poolArrayStates.Put(arrayStates);
                                break;
                            }
                        // Plain equality searches only user attributes; with
                        // searchEntityIdForEvvirelName it also searches regular attributes and
                        // skips entities already having a user value.
                        case PropertyCondition.TestEnum.equals:
                            {
                                if (searchEntityIdForEvvirelName)
                                {
                                    doEqualsByEvvirelName(states, dbc, userProps, condition, false);
                                }
                                else
                                {
                                    doUserEquals(states, dbc,
                                    userProps, condition, false);
                                }
                                break;
                            }
                        // Same choice as equals, with the comparison negated inside the SQL.
                        case PropertyCondition.TestEnum.not_equals:
                            {
                                if (searchEntityIdForEvvirelName)
                                {
                                    doEqualsByEvvirelName(states, dbc, userProps, condition, true);
                                }
                                else
                                {
                                    doUserEquals(states, dbc,
                                    userProps, condition, true);
                                }
                                break;
                            }
                        // The four ordering tests go to doUserCompare in every case;
                        // searchEntityIdForEvvirelName has no effect on them.
                        case PropertyCondition.TestEnum.less_than:
                        case PropertyCondition.TestEnum.less_equal:
                        case PropertyCondition.TestEnum.greater_equal:
                        case PropertyCondition.TestEnum.greater_than:
                            {
                                doUserCompare(states, dbc, userProps, condition);
                                break;
                            }
                        // contains follows the same split between the user-only and the two-pass
                        // search.
                        case PropertyCondition.TestEnum.contains:
                            {
                                if (searchEntityIdForEvvirelName)
                                {
                                    doContainsByEvvirelName(states, dbc, userProps, condition);
                                }
                                else
                                {
                                    doUserContains(states, dbc,
                                    userProps, condition);
                                }
                                break;
                            }
                        // wildcard likewise uses the two-pass search only when
                        // searchEntityIdForEvvirelName is set.
                        case PropertyCondition.TestEnum.wildcard:
                            {
                                if (searchEntityIdForEvvirelName)
                                {
                                    doWildcardByEvvirelName(states, dbc, userProps, condition);
                                }
                                else
                                {
                                    doUserWildcard(states, dbc,
                                    userProps, condition);
                                }
                                break;
                            }
                        // never sets no bits, and any test without a case here leaves states
                        // unchanged too.
                        case PropertyCondition.TestEnum.never:
                            {
                                break;
                            }
                    }
                }
            }
        }
    }
}
