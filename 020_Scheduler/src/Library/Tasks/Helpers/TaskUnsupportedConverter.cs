/*
 * Turns a proto TaskDefinition into a JsonTaskDefinition. When conversion fails on a field the
 * caller allowed to be reset, it replaces that field on the definition with a default and tries
 * again. Each field converter reports its failure as a TaskUnsupportedException naming the field,
 * and the retry loop switches on that name. Failures on fields not allowed to be reset, failures
 * naming no single known field, and other exception types all propagate to the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Scheduler.Library.Tasks.Extensions;
using Scheduler.Library.Triggers;
using Scheduler.Proto;

namespace Scheduler.Library.Tasks.Helpers;

public static class TaskUnsupportedConverter
{
    /// <summary>
    /// Tries to convert TaskDefinition Proto to Json.<br/>
    /// Resets the properties that cannot be converted if they are specified as possible to be reset.
    /// </summary>
    /// <param name="taskDefinition">Task definition that will be converted. The task will be changed to fix inconvertible properties.</param>
    /// <param name="canSkipTaskFields">Specified properties that can be changed if they cause an exception during conversion.</param>
    public static JsonTaskDefinition ConvertProtoToJson(TaskDefinition taskDefinition, params TaskDefinitionFields[] canSkipTaskFields)
    {
        // The allowed fields are OR-ed into one flag set. An empty argument list gives None, so
        // every failure is rethrown.
        TaskDefinitionFields skipFields = canSkipTaskFields.Aggregate(
            TaskDefinitionFields.None, (acc, f) => acc | f);

        var def = taskDefinition;
        JsonTaskDefinition? jsonTaskDefinition = null;
        var changeCounter = 0;
        // Bounds the retries. Example: two allowed fields give a limit of 4. The post-increment
        // compares the old count, so the loop stops after the fifth reset at most.
        var maxChangesCount = canSkipTaskFields.Length * 2; // * 2 because possible more than one attribute can be exclude

        while (true)
        {
            // Set only after a reset; it stays false on a successful pass, which ends the loop.
            var fieldWasReset = false;
            try
            {
                jsonTaskDefinition = new JsonTaskDefinition(def, TaskDefinitionFields.All);
            }
            catch (TaskUnsupportedException ex)
            {
                // Each case either resets the named field and breaks out of the switch, or
                // rethrows with the original stack trace.
                switch (ex.Fields)
                {
                    case TaskDefinitionFields.Schedule:
                        if (skipFields.HasFlag(TaskDefinitionFields.Schedule))
                        {
                            def.Schedule = Schedule.Default.ToProto();
                            break;
                        }
                        throw;
                    
                    case TaskDefinitionFields.SkipCondition:
                        if (skipFields.HasFlag(TaskDefinitionFields.SkipCondition))
                        {
                            def.SkipCondition = SkipConditionsView.Default.ToProto(
                                TaskSkipConditionsConverter.SaveConditionsFilter.SaveNewOnly);
                            break;
                        }
                        throw;
                    
                    case TaskDefinitionFields.AdditionalProperties:
                        if (skipFields.HasFlag(TaskDefinitionFields.AdditionalProperties))
                        {
                            // Keeps only the entries that can be turned into a JsonTaskFlag, with
                            // building the flag inside the try serving as the test; an entry whose
                            // construction throws is dropped. Entries are read from
                            // taskDefinition, and a null dictionary becomes an empty one.
                            def.AdditionalProperties = taskDefinition.AdditionalProperties?
                                .Where(kvp =>
                                {
                                    try
                                    {
                                        var j = new JsonTaskFlag()
                                        {
                                            Key = kvp.Key,
                                            Value = kvp.Value.Value.ToString(),
                                            Timestamp = kvp.Value.ModifiedAt
                                        };
                                        return true;
                                    }
                                    catch
                                    {
                                        return false;
                                    }
                                })
                                .ToDictionary(
                                    kvp => kvp.Key,
                                    kvp => kvp.Value)
                                ?? new Dictionary<string, TaskProperty>();
                            break;
                        }
                        throw;
                    
                    case TaskDefinitionFields.CustomActions:
                        if (skipFields.HasFlag(TaskDefinitionFields.CustomActions))
                        {
                            def.CustomActions = CustomActionsView.Default.ToProto();
                            break;
                        }
                        throw;
                    
                    case TaskDefinitionFields.UsersNotify:
                        if (skipFields.HasFlag(TaskDefinitionFields.UsersNotify))
                        {
                            def.UsersNotify = UserNotificationsView.Default.ToProto();
                            break;
                        }
                        throw;
                    
                    case TaskDefinitionFields.Statistics:
                        if (skipFields.HasFlag(TaskDefinitionFields.Statistics))
                        {
                            // Statistics are replaced with a new, empty record rather than a
                            // default view.
                            def.Statistics = new TaskStatistics();
                            break;
                        }
                        throw;
                    
                    default:
                        throw;
                }

                // Reached only when a case reset its field; every other path has already rethrown.
                fieldWasReset = true;
            }

            // A successful pass has assigned jsonTaskDefinition and ends here.
            if (!fieldWasReset) break;
            if (changeCounter++ >= maxChangesCount) break;
        }

        // jsonTaskDefinition is assigned only on a successful pass, so it is null when the retry
        // limit ended the loop. One more conversion is then made, and any exception it throws
        // reaches the caller.
        return jsonTaskDefinition ?? new JsonTaskDefinition(def, TaskDefinitionFields.All);
    }
}
