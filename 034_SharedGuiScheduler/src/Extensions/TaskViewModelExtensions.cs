/*
 * Chooses the number for the next copy of a task by scanning the existing task names for the
 * task's own name followed by duplicate suffixes built from localized resource strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Scheduler.Library.Tasks;
using SharedGui.Extensions;
using SharedGui.Scheduler.ViewModels;
using LocResource = PellaTia.Resources;

namespace SharedGui.Scheduler.Extensions;

public static class TaskViewModelExtensions
{
    public static int GetCopyIndex(this IEnumerable<TaskViewModel> taskVms, TaskViewModel taskVm)
    {
        return GetCopyIndex(taskVms, taskVm.Task);
    }
    public static int GetCopyIndex(this IEnumerable<TaskViewModel> taskVms, ISchedulerTask task)
    {
        var numberIndexes = new List<int>();
        var escapedDuplicateNStr = LocResource.Scheduler_DuplicateN.Escape();
        var escapedDuplicateStr = LocResource.Scheduler_Duplicate.Escape();
        // The pattern matches zero or more repeated duplicate suffixes, numbered or not, at the
        // end of a name; because zero repeats are allowed, it can also match an empty string.
        var regexStr = "((" + string.Format(escapedDuplicateNStr, @"[\d]{0,}") + ")|(" + escapedDuplicateStr + ")){0,}$";
        var suffixRegex = new Regex("^" + task.DisplayName.Value.Escape() + regexStr);
        var numberRegex = new Regex(regexStr);
        var trimSuffixRegex = new Regex(@"[^\d]{0,}");
        foreach (var taskVm in taskVms)
        {
            if (taskVm.Name == task.DisplayName.Value) continue;
            if (!suffixRegex.IsMatch(taskVm.Name)) continue;
            var m = numberRegex.Match(taskVm.Name);
            // An empty match means the name has no suffix, so it is not counted as a copy.
            if (string.IsNullOrEmpty(m.Value)) continue;
            
            var numberStr = trimSuffixRegex.Replace(m.Value, "");
            // All non-digit characters are stripped out, and a suffix with no digits counts as
            // copy number 1.
            var number = !string.IsNullOrEmpty(numberStr) ? int.Parse(numberStr) : 1;
            numberIndexes.Add(number);
        }

        // Returns the lowest free number. For example, existing numbers 1, 2 and 4 give a maximum
        // of 4, and removing them from the range 1 to 4 leaves 3; numbers 1 and 2 leave no gap, so
        // the result is 3; with no copies at all, the result is 1.
        var maxNumber = numberIndexes.Any() ? numberIndexes.Max() : 1;
        var missedNumbers = Enumerable.Range(1, maxNumber).Except(numberIndexes).ToList();
        if (!missedNumbers.Any())
        {
            return maxNumber += 1;
        }

        return missedNumbers.Min();
    }
}
