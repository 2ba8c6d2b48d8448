/*
 * Converts scheduler tasks between domain objects (ISchedulerTask), the proto TaskDefinition and a
 * JSON form. Each conversion is delegated to an ITaskSerializer named by a
 * TaskDataSerializerAttribute on the task class or on the nearest base class that carries one. The
 * serializer is created once per requested type and cached in a static dictionary. Parsing a proto
 * first resolves the task class from the header's class-type name, or from its TaskType when that
 * name is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Serializers;
using Scheduler.Proto;
using ralveto.Utility;

namespace Scheduler.Library.Tasks;

public static class TaskConverter
{
    /// <summary>
    /// Keys are the types asked for, so a subclass and its base each get their own entry and
    /// instance even when they share one attribute.
    /// </summary>
    private static readonly Dictionary<Type, ITaskSerializer> CachedTaskSerializers = new();

    public static TaskDefinition ToProto(this ISchedulerTask schedulerTask)
    {
        return GetCachedTaskSerializer(schedulerTask.GetType()).SerializeTask(schedulerTask);
    }

    /// <summary>
    /// Delegates to an overload with an out parameter and discards that output.
    /// </summary>
    public static TaskDefinition ToProto(this JsonTaskDefinition json)
    {
        return json.ToProto(out _);
    }

    public static JsonTaskDefinition ToJson(this TaskDefinition taskDefinition)
    {
        // TaskDefinitionFields.All makes the JSON carry every section of the definition.
        return new JsonTaskDefinition(taskDefinition, TaskDefinitionFields.All);
    }

    public static JsonTaskDefinition ToJson(this ISchedulerTask schedulerTask)
    {
        // Goes through the proto, so JSON output always matches what the task serializer writes.
        return schedulerTask.ToProto().ToJson();
    }

    public static ISchedulerTask? TryParseProto(this TaskDefinition? taskDefinition)
    {
        if (taskDefinition is null)
        {
            return null;
        }

        try
        {
            // Any failure while resolving the class, finding a serializer or deserializing yields
            // null instead of an exception.
            return taskDefinition.Value.ParseProto();
        }
        catch
        {
            // ignored
        }

        return null;
    }

    public static ISchedulerTask ParseProto(this TaskDefinition taskDefinition)
    {
        var taskType = GetTaskClassTypeFromProto(taskDefinition);
        return GetCachedTaskSerializer(taskType).DeserializeTask(taskDefinition);
    }

    public static T ParseProtoAs<T>(this TaskDefinition taskDefinition) where T : ISchedulerTask
    {
        // The serializer is chosen from T, not from the header, so the header's class name is not
        // consulted; the cast throws if the result is not a T.
        return (T)GetCachedTaskSerializer(typeof(T)).DeserializeTask(taskDefinition);
    }

    private static ITaskSerializer GetCachedTaskSerializer(Type taskType)
    {
        if (CachedTaskSerializers.TryGetValue(taskType, out var cachedSerializer))
        {
            return cachedSerializer;
        }

        var foundSerializer = FindTaskSerializer(taskType);
        if (foundSerializer is null)
        {
            throw new InvalidOperationException($"TaskSerializer not found for task type: {taskType.FullName}");
        }

        // Only successful lookups are cached, so a type without a serializer is searched again and
        // throws on every call.
        CachedTaskSerializers[taskType] = foundSerializer;
        return foundSerializer;
    }

    private static ITaskSerializer? FindTaskSerializer(Type? taskType)
    {
        while (true)
        {
            // Starting with taskType itself, the first class in the inheritance chain whose
            // attribute names a serializer type wins.
            var attr = taskType.GetCustomAttribute<TaskDataSerializerAttribute>();
            var serializerType = attr?.TaskSerializerType;

            if (serializerType is not null)
            {
                // The serializer is built with its parameterless constructor; if it does not
                // implement ITaskSerializer, this throws rather than trying base classes.
                return Activator.CreateInstance(serializerType) as ITaskSerializer
                    ?? throw new InvalidOperationException($"TaskSerializer must implement ITaskSerializer, found serializer type: {serializerType.FullName}");
            }

            if (taskType?.BaseType is not null)
            {
                taskType = taskType.BaseType;
                continue;
            }

            // Reached once the chain runs out of base types.
            break;
        }

        return null;
    }

    private static Type GetTaskClassTypeFromProto(TaskDefinition taskDefinition)
    {
        // Definitions without a class-type name fall back to mapping the header's TaskType.
        if (taskDefinition.Header.TaskClassTypeName.NullOrEmpty())
        {
            return GetTaskClassTypeFromHeader(taskDefinition.Header);
        }

        var taskClassTypeName = taskDefinition.Header.TaskClassTypeName;

        // Types already cached are matched by full name first, before the wider TypeHelper search.
        var foundTaskType = CachedTaskSerializers.Keys.FirstOrDefault(type => type.FullName == taskClassTypeName);
        if (foundTaskType is not null)
        {
            return foundTaskType;
        }

        foundTaskType = TypeHelper.FindCustomType(taskClassTypeName);
        if (foundTaskType is null)
        {
            throw new InvalidOperationException($"Task class type not found: {taskClassTypeName}");
        }

        return foundTaskType;
    }

    private static Type GetTaskClassTypeFromHeader(TaskHeader taskHeader)
    {
        // A TaskType outside the listed cases throws InvalidOperationException.
        return taskHeader.Type switch
        {
            TaskType.Export => typeof(ExportTask),
            TaskType.Import => typeof(ExportTask),
            TaskType.ClashDetection => typeof(ClashDetection.ClashDetectionTask),
            _ => throw new InvalidOperationException("Unknown task type: " + taskHeader.Type)
        };
    }
}
