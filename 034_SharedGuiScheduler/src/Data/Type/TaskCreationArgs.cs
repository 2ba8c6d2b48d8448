/*
 * Arguments for creating a task: its type and an optional CAD name that defaults to null.
 */
using Scheduler.Proto;

namespace SharedGui.Scheduler.Data.Type;

public record TaskCreationArgs(TaskType TaskType, string CadName = null);
