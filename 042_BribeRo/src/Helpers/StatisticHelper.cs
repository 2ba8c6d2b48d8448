/*
 * Records usage statistics for an import, a task edit and a task save through Statistic.Add. Each
 * call names an action type and passes a callback that fills an event builder. All three tag the
 * event with the CAD name. The rest depends on the action: the import outcome, the edited fields,
 * or the saved task's schedule, additional actions and time taken.
 */
using System;
using amazon.lib;
using amazon.lib.StatisticEvent;
using Scheduler.Library.StatisticEvent;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using SharedGui.Scheduler.ViewModels;

namespace BribeRo.Helpers
{
    using Statistic = amazon.lib.Statistic;
    public static class StatisticHelper
    {
        public static void AddImportStatisticEvent(string cadName, ImportResult importResult)
        {
            // A null importResult counts as a failure. Success becomes false, and the error text
            // falls back to the string form of Result.None.
            Statistic.Add(vim.StatActionType.eImportStart,
                          builder =>
                          {
                              builder
                                  .WithCad(cadName)
                                  .WithSuccess(importResult?.ResultInfo.IsOk ?? false);

                              if (importResult == null || !importResult.ResultInfo.IsOk)
                              {
                                  builder.WithError(importResult?.ResultInfo.user_info ?? Result.None.ToString());
                              }
                          });
        }

        public static void AddEditStatisticEvent(string cadName, TaskDefinitionFields definitionFields)
        {
            Statistic.Add(vim.StatActionType.eEditTask,
                          builder =>
                          {
                              builder
                                  .WithCad(cadName)
                                  .WithEditedFields(definitionFields);
                          });
        }

        public static void AddSaveStatisticEvent(
            string cadName,
            AddingTaskSource? createTaskType,
            ScheduleViewModel scheduleVm,
            AdditionalActionsViewModel additionalActionsVm,
            TimeSpan duration)
        {
            // Schedule, actions and notification flags are read here, outside the callback, so the
            // builder gets the values as they stood when this method was called.
            var schedule = scheduleVm.GetSchedule();
            var actions = additionalActionsVm.GetTaskActions();
            bool sync = additionalActionsVm.SyncAfterTaskRunning;
            bool failNotify = additionalActionsVm.FailNotificationEnabled;
            bool skipNotify = additionalActionsVm.SkipNotificationEnabled;
            bool completeNotify = additionalActionsVm.CompleteNotificationEnabled;

            Statistic.Add(vim.StatActionType.eAddTask,
                          builder =>
                          {
                              // Duration goes in as whole milliseconds, and the cast drops any
                              // fraction, so 1.5 ms becomes 1.
                              builder
                                  .WithCad(cadName)
                                  .WithDuration((long)duration.TotalMilliseconds)
                                  .WithSource(createTaskType)
                                  .WithAddActions(actions, sync, failNotify, skipNotify, completeNotify)
                                  .WithEndDateEnabled(schedule.EndDate.HasValue);

                              // Every trigger adds its schedule type. Only BiWeekly and Weekly
                              // triggers also add their days of the week, and any other trigger
                              // type adds nothing more. BiWeekly is tested first.
                              foreach (var trigger in schedule.Triggers)
                              {
                                  builder.WithScheduleType(trigger.Type);

                                  var biWeeklyTrigger = trigger as BiWeekly;
                                  if (biWeeklyTrigger != null)
                                  {
                                      builder.WithDaysOfWeek(biWeeklyTrigger.TriggerData.DaysOfTheWeek);
                                  }
                                  else
                                  {
                                      var weeklyTrigger = trigger as Weekly;
                                      if (weeklyTrigger != null)
                                      {
                                          builder.WithDaysOfWeek(weeklyTrigger.TriggerData.DaysOfTheWeek);
                                      }
                                  }
                              }
                          });
        }
    }
}
